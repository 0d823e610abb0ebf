/*
 * Records one problem found while loading a source: where it occurred, its text, the object at
 * fault and which adjustment applies.
 */
namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    public class LoadSourceExceptionAdjustMessage
    {
        /// <summary>
        /// Имя источника по умолчанию
        /// </summary>
        public string SourceName { get; set; }

        public string SourceID { get; set; }

        public string SourcePath { get; set; }

        public string ProblemDescription { get; set; }

        /// <summary>
        /// Объект ошибки
        /// </summary>
        public object FailedObject;

        /// <summary>
        /// Selects the adjuster; the adjusters shown read FailedObject as a MetaDataSource for
        /// ModifyHiddenFields and as an XmlItem for the removal types.
        /// </summary>
        public AdjustTypeEnum AdjustType;

        public LoadSourceExceptionAdjustMessage(string sourceName, string sourceID, string sourcePath, string problemDescription, object failedObject, AdjustTypeEnum adjustType)
        {
            SourceName = sourceName;
            SourceID = sourceID;
            SourcePath = sourcePath;
            ProblemDescription = problemDescription;
            FailedObject = failedObject;
            AdjustType = adjustType;
        }
    }
}
