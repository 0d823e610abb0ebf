/*
 * Helpers for releasing COM objects obtained from Outlook and for forcing garbage collection so
 * that released wrappers are finalised.
 */
using log4net;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PellaRel.Addin.Outlook.Common.Utils
{
    public static class Marshalling
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static int ReleaseOutlookObject(this object outlookObject, bool isFinalRelease = false)
        {
            int referenceCount = 0;
            try
            {
                if (IsItOutlookObject(outlookObject))
                {
                    // FinalReleaseComObject drops the wrapper's count to zero at once;
                    // ReleaseComObject lowers it by one and returns the remaining count.
                    referenceCount = isFinalRelease ? Marshal.FinalReleaseComObject(outlookObject) : Marshal.ReleaseComObject(outlookObject);
                    if (referenceCount < 0)
                    {
                        log.Debug(string.Format("something wrong here with COM objects (refCount = {0}): {1}", referenceCount, Environment.StackTrace));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to release an outlook com object.", ex);
            }

            // Zero is also returned for null objects, non-COM objects and failed releases.
            return referenceCount;
        }

        public static void FullGCCollect()
        {
            // Two rounds are used because finalizers run during the first wait can free further
            // objects that only the second collection reclaims.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }

        public static bool IsItOutlookObject(object outlookObject)
        {
            // Null counts as not a COM object.
            if (outlookObject == null)
            {
                return false;
            }

            return Marshal.IsComObject(outlookObject);
        }
    }
}
