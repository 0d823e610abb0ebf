/*
 * Marks which load request is the latest. Each construction bumps a static counter and stamps the
 * new value, so only the newest parameter reports itself as actual and results for older requests
 * can be dropped.
 */
using System;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.AddIn.Outlook.Commands.Parameters
{
    internal class LoadContactDataCommandParameter
    {
        #region Static Fields

        /// <summary>
        /// Shared by all instances.
        /// </summary>
        private static int GlobalCallsCounter;

        #endregion

        #region Fields

        private int CallsCounter;

        #endregion

        #region Properties

        public object OutlookItem { get; private set; }

        public Action<LoadContactDataCommandParameter, Contact> ContactLoadedCallback { get; private set; }

        public bool WeHaveToReleasePassedOutlookItem { get; set; }

        public bool ShouldLoadCrmInfo { get; set; }

        public bool DisableCallsCounterChecker { get; set; }

        #endregion

        #region Constructors

        public LoadContactDataCommandParameter(object outlookItem, Action<LoadContactDataCommandParameter, Contact> contactLoadedCallback, bool shouldLoadCrmInfo = true)
        {
            GlobalCallsCounter++;

            OutlookItem = outlookItem;
            ContactLoadedCallback = contactLoadedCallback;
            ShouldLoadCrmInfo = shouldLoadCrmInfo;

            CallsCounter = GlobalCallsCounter;
        }

        public bool IsActualCall()
        {
            // Example: A is created (counter 1), then B (counter 2); A returns false, B returns
            // true. DisableCallsCounterChecker forces true.
            return GlobalCallsCounter == CallsCounter || DisableCallsCounterChecker;
        }

        #endregion
    }
}
