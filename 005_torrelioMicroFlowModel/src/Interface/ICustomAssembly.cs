/*
 * Contract for plug-in code that maps any number of strings to one string.
 */
namespace torrelio.MicroFlow.Model.Interface
{
    public interface ICustomAssembly
    {
        string Execute(params string[] data);
    }
}
