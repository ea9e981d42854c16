/*
 * Keeps a process-wide registry of named IThreadProcess objects. It starts, stops, queries and
 * restarts them by the name each one reports. Instance creates the single registry under a lock on
 * first access. Start calls check the reported ThreadState first. Stopping a thread also removes
 * it from the list, so it is no longer found by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using torrelio.MicroFlow.Model.Interface;

namespace torrelio.MicroFlow.Core.Manager
{
    public class ThreadManager
    {
        private static ThreadManager _instance;
        private static readonly object _lock = new object();
        private readonly List<IThreadProcess> _threadProcesses;

        private ThreadManager()
        {
            _threadProcesses = new List<IThreadProcess>();
        }

        // Singleton
        public static ThreadManager Instance
        {
            get
            {
                // The lock lets concurrent first calls create only one instance.
                lock (_lock)
                {
                    if (_instance != null) return _instance;
                    _instance = new ThreadManager();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Names are not checked for duplicates. Lookups by name use the first match in insertion
        /// order.
        /// </summary>
        public void AddThread(IThreadProcess threadProcess)
        {
            _threadProcesses.Add(threadProcess);
        }

        /// <summary>
        /// Starts the named process only if it is Stopped or Unstarted. A name with no process
        /// throws the not-found error.
        /// </summary>
        public void StartThread(string name)
        {
            var thread = _threadProcesses.Find(t => t.GetName() == name);
            if (thread == null)
                throw new Exception($"Thread com o nome '{name}' não foi encontrada.");
            // Only Stopped or Unstarted threads start; a running or Aborted thread is left as it
            // is.
            if (thread.CheckState() == ThreadState.Stopped || thread.CheckState() == ThreadState.Unstarted)
            {
                try
                {
                    thread.Start();
                }
                catch(Exception ex)
                {
                    // Any failure from Start is rethrown wrapped, with the inner exception text
                    // appended to the message.
                    throw new Exception($"Thread com o nome '{name}' não foi encontrada.'{ex}'");
                }
                
            }
        }

        public void StartAllThreads()
        {
            foreach (var thread in _threadProcesses)
            {
                if (thread.CheckState() == ThreadState.Stopped || thread.CheckState() == ThreadState.Unstarted)
                {
                    thread.Start();
                }
            }
        }

        public void StopThread(string name)
        {
            // An unknown name makes Find return null, so the CheckState call that follows throws.
            var thread = _threadProcesses.Find(t => t.GetName() == name);
            // A thread that is already Stopped returns here and stays in the list; only threads
            // stopped by this call are removed.
            if (thread.CheckState() == ThreadState.Stopped)
                return;

            thread.Stop();
            _threadProcesses.Remove(thread);
        }

        public void StopAllThreads()
        {
            // Iterating over a copy allows removal from the list inside the loop. Threads that are
            // already Stopped are skipped and remain registered.
            foreach (var thread in _threadProcesses.ToList())
            {
                if (thread.CheckState() == ThreadState.Stopped)
                    continue;

                thread.Stop();
                _threadProcesses.Remove(thread);
            }
        }

        public bool VerifyThreadExists(string name)
        {
            foreach (var thread in _threadProcesses)
            {
                if (thread.GetName() == name)
                    return true;
            }
            return false;
        }

        public ThreadState CheckThreadState(string name)
        {
            var thread = _threadProcesses.Find(t => t.GetName() == name);
            return thread.CheckState();
        }

        /// <summary>
        /// Restarts threads reported as Stopped or Aborted, without removing or re-adding them.
        /// StartThread, by contrast, accepts Unstarted but not Aborted.
        /// </summary>
        public void MonitorAndRestartDeadThreads()
        {
            foreach (var thread in _threadProcesses.ToList())
            {
                var currentState = thread.CheckState();
                if (currentState != ThreadState.Stopped && currentState != ThreadState.Aborted)
                    continue;

                thread.Start();
            }
        }
    }
}
