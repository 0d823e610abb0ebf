/*
 * Gathers load problems as messages and maps each to an adjuster that can script its repair. The
 * constructor registers one instance each of the four adjusters, and
 * GetAdjusterForExceptionMessage picks among them by AdjustType. Messages stay until Clear, which
 * leaves the adjuster list alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    public class SourcesExceptionAdjustCollector
    {
        public List<LoadSourceExceptionAdjustMessage> ExceptionAdjustMessages { get; private set; }

        private List<SourceExceptionAdjuster> availableAdjusters;

        public SourcesExceptionAdjustCollector()
        {
            ExceptionAdjustMessages = new List<LoadSourceExceptionAdjustMessage>();
            availableAdjusters = new List<SourceExceptionAdjuster>();
            availableAdjusters.Add(new RemoveEditElementAdjuster());
            availableAdjusters.Add(new RemoveAnyElementAdjuster());
            availableAdjusters.Add(new FixHiddenFieldsAdjuster());
            availableAdjusters.Add(new RemoveAttributeAdjuster());
        }

        public void Clear()
        {
            ExceptionAdjustMessages.Clear();
        }

        public SourceExceptionAdjuster GetAdjusterForExceptionMessage(LoadSourceExceptionAdjustMessage exceptioMessage)
        {
            // Returns the first registered adjuster with the same type, or null when none matches,
            // so callers must check.
            return availableAdjusters.Where(a => a.AdjustType == exceptioMessage.AdjustType).FirstOrDefault();
        }

        public void RecordException(string sourceName, string sourceID, string sourcePath, string problemDescription, object failedObject, AdjustTypeEnum adjustType)
        {
            // Source name is argument {2} but appears first; the current stack trace is added to
            // show where recording happened.
            string logMessage = String.Format("Record Exception (Source = '{2}'): \r\n{0}\r\nStack trace: \r\n{1}", problemDescription, Environment.StackTrace, sourceName);
            Log.LogMessage(logMessage, Log.LogLevel.Error, "");

            LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage =
                new LoadSourceExceptionAdjustMessage(sourceName, sourceID, sourcePath, problemDescription, failedObject, adjustType);

            ExceptionAdjustMessages.Add(LoadSourceExceptionMessage);
        }

        /// <summary>
        /// Unlike the other overload this one does not log, reads the description from the
        /// ProblemDescription attribute and always uses RemoveAnyElement, storing the XmlItem as
        /// the failed object.
        /// </summary>
        public void RecordException(string sourceName, string sourceID, string sourcePath, XmlItem adjustError)
        {
            LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage =
                new LoadSourceExceptionAdjustMessage(sourceName, sourceID, sourcePath, adjustError.GetAttribute("ProblemDescription"), adjustError, AdjustTypeEnum.RemoveAnyElement);

            ExceptionAdjustMessages.Add(LoadSourceExceptionMessage);
        }
    }
}
