/*
 * Hands tasks from producers to a consumer in last-in, first-out order. Push adds a task and
 * signals. Pop blocks until a task is available or CompletePushing is called, and a null from Pop
 * means the stack is completed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PellaRel.Addin.Outlook.Common.Sync
{
    public class TasksStack
    {
        private object locker = new object();
        private Stack<Task> stack = new Stack<Task>();
        /// <summary>
        /// Auto-reset: a Set with no waiter stays signalled, so the next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent waiter = new AutoResetEvent(false);
        private volatile bool isCompleted;

        public bool IsCompleted
        {
            get { return isCompleted; }
        }

        public void Push(Task task)
        {
            if (IsCompleted)
            {
                return;
            }

            lock (locker)
            {
                stack.Push(task);
            }

            waiter.Set();
        }

        public Task Pop()
        {
            Task result = null;

            // Once completed, Pop returns null at once even if tasks remain on the stack.
            if (IsCompleted)
            {
                return result;
            }

            do
            {
                if (stack.Count == 0)
                {
                    waiter.WaitOne();
                }

                lock (locker)
                {
                    if (stack.Count > 0)
                    {
                        result = stack.Pop();
                    }
                }
            } while (result == null && IsCompleted == false);

            return result;
        }

        public void CompletePushing()
        {
            isCompleted = true;
            waiter.Set(); // to signal waiter that isCompleted changed to true.
        }
    }
}
