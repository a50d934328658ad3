using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dordetia.Common;

namespace RensaRex
{
    /// <summary>
    /// ジョブのキューと、それを1件ずつ ExecuteMain で処理する専用スレッド
    /// </summary>
    public class WorkerThread : IDisposable
    {
        private readonly LinkedList<object> jobs = new LinkedList<object>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private readonly Thread thread;
        private volatile bool disposed;

        public WorkerThread()
        {
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 処理待ちのジョブ数
        /// </summary>
        public int Count
        {
            get
            {
                lock (jobs)
                {
                    return jobs.Count;
                }
            }
        }

        /// <summary>
        /// ジョブを末尾に追加します。
        /// </summary>
        public void Add(object job)
        {
            lock (jobs)
            {
                jobs.AddLast(job);
            }
            signal.Release();
        }

        /// <summary>
        /// ジョブを先頭に追加します(優先実行)。
        /// </summary>
        public void AddEx(Message msg)
        {
            lock (jobs)
            {
                jobs.AddFirst(msg);
            }
            signal.Release();
        }

        /// <summary>
        /// ジョブ1件の処理
        /// </summary>
        protected virtual Task ExecuteMain(object job)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// スレッドを止めます。処理中のジョブは最後まで実行されます。
        /// </summary>
        public virtual void Dispose()
        {
            disposed = true;
            signal.Release();
        }

        private void Run()
        {
            while (true)
            {
                signal.Wait();
                if (disposed)
                {
                    return;
                }
                object job;
                lock (jobs)
                {
                    job = jobs.First.Value;
                    jobs.RemoveFirst();
                }
                try
                {
                    ExecuteMain(job).Wait();
                }
                catch (Exception e)
                {
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                }
            }
        }
    }
}
