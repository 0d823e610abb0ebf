/*
 * Produces a T-SQL batch that deletes the first Control with a given Name anywhere under
 * //Source/Editor in a source's stored XML.
 */
using System;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    class RemoveEditElementAdjuster : SourceExceptionAdjuster
    {
        public override AdjustTypeEnum GetAdjustType()
        {
            return AdjustTypeEnum.RemoveEditElement;
        }

        public override string GetAdjustCommand(LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage, object sysUserID)
        {
            string res = String.Empty;

            XmlItem xmlItem = LoadSourceExceptionMessage.FailedObject as XmlItem;

            // Placeholder order differs from the other adjusters: {0} and {2} are both the Name
            // attribute, {1} the source ID, {3} the user and {4} the path; lines end in \n rather
            // than Environment.NewLine.
            res = String.Format(
                @" UPDATE meta_data_source_xml "
              + @"  SET body.modify('delete (//Source/Editor//Control[@Name=""{0}""])[1]') "
              + @"  , changed_by = {3} "
              + @"  WHERE source_id = {1} AND body.exist('//Source/Editor//Control[@Name=""{2}""]') = 1 "
              + (Utils.IsEmpty(LoadSourceExceptionMessage.SourcePath) ? "AND path = ''" : "AND path = '{4}'") + 
            		"\nGO\n",
              Utils.ToString(xmlItem.GetAttribute("Name")).Replace("'", "''")
            , LoadSourceExceptionMessage.SourceID
            , Utils.ToString(xmlItem.GetAttribute("Name")).Replace("'", "''")
            , sysUserID
            , Utils.ToString(LoadSourceExceptionMessage.SourcePath).Replace("'", "''")
            );
            return res;
        }
    }
}
