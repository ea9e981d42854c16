using torrelio.MicroFlow.Model.Process;

namespace torrelio.MicroFlow.Model.Interface
{
    /// <summary>
    /// Interface de um componente
    /// </summary>
    public interface IComponent
    {
        /// <summary>
        /// Retorna nome do componente
        /// </summary>
        string GetComponentName();

        /// <summary>
        /// Implementations return an example of how the component is used.
        /// </summary>
        string GetComponentSample();

        /// <summary>
        /// The step reads and writes shared state through the bag passed by the flow.
        /// </summary>
        void Execute(ComponentBag bag);
    }
}
