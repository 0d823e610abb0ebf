/*
 * Deletes, on a thread-pool thread, the files directly inside one folder whose creation time is
 * earlier than a cutoff, starting as soon as the object is constructed. After each file the worker
 * publishes a "done / total" text in Progress and raises the optional callback. Before each file
 * it checks a shared ManualResetEvent, so Dispose can stop it. Volatile flags let Dispose see
 * whether the worker has started and finished before it signals the event and waits.
 */
using System;
using System.IO;
using System.Threading;
using PellaRel.Common;

namespace PellaRel.Common
{
   public class BackgroundFilesRemover : IDisposable
   {
      private volatile bool isDisposed = false;
      private volatile bool isStarted = false;
      private volatile bool isDone = false;
      /// <summary>
      /// Set by Disposing to ask the worker to stop; the worker polls it with a zero timeout and
      /// resets it in its finally block.
      /// </summary>
      private ManualResetEvent IsAborted = new ManualResetEvent(false);
      private volatile string progress = String.Empty;
      private EventHandler onProgress;

      public string Progress
      {
         get { return progress; }
      }

      public BackgroundFilesRemover(string folder, DateTime lessThan)
        : this(folder, lessThan, null)
      {
      }

      public BackgroundFilesRemover(string folder, DateTime lessThan, EventHandler onProgress)
      {
         this.onProgress = onProgress;
         ThreadPool.QueueUserWorkItem(state =>
         {
            try
            {
               isStarted = true;
               DirectoryInfo dir = new DirectoryInfo(folder);
               FileInfo[] files = dir.GetFiles();
               string filesCount = files.Length.ToString();
               for (int i = 0; i < files.Length; ++i)
               {
                  FileInfo file = files[i];
                  if (IsAborted.WaitOne(0, false))
                     break;

                  try
                  {
                     // An exception on a single file is swallowed, so the loop goes on to the next
                     // file.
                     if (file.Exists && (file.CreationTime < lessThan))
                     {
                        file.Delete();
                        Thread.Sleep(10);
                     }
                  }
                  catch { }

                  // Counts every examined file, deleted or not: with three files the text goes 1 /
                  // 3, 2 / 3, 3 / 3.
                  progress = String.Format("{0} / {1}", i + 1, filesCount);

                  if (onProgress != null)
                     onProgress(this, null);
               }
            }
            catch
            {}
            finally
            {
               isStarted = false;
               isDone = true;
               try { IsAborted.Reset(); } catch { }
            }
         }, IsAborted);
      }

      ~BackgroundFilesRemover()
      {
         Disposing(true);
      }

      public void Dispose()
      {
         GC.SuppressFinalize(this);
         Disposing(false);
      }

      protected void Disposing(bool isFinaliazer)
      {
         if (isDisposed) return;
         isDisposed = true;

         try
         {
            if (isStarted && !isDone)
            {
               IsAborted.Set();
               while (!isDone && IsAborted.WaitOne(200, false)) ;
            }

            IsAborted.Close();
            IsAborted = null;
         }
         catch
         {
         }
      }
   }
}
