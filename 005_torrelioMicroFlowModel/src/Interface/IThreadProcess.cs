using System.Threading;

namespace torrelio.MicroFlow.Model.Interface
{
    /// <summary>
    /// Contract for a named worker that can be started, stopped, run and polled for its
    /// ThreadState.
    /// </summary>
    public interface IThreadProcess
    {
        string GetName();
        void Start();
        void Stop();
        ThreadState CheckState();
        void Execute();
    }
}
