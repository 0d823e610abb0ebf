/*
 * Produces a T-SQL batch that rewrites the HiddenFields attribute of the Editor element in a
 * source's stored XML, using the aliases of the data source's current hidden fields.
 */
using System;
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    class FixHiddenFieldsAdjuster : SourceExceptionAdjuster
    {
        public override AdjustTypeEnum GetAdjustType()
        {
            return AdjustTypeEnum.ModifyHiddenFields;
        }

        public override string GetAdjustCommand(LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage, object sysUserID)
        {
            string res = String.Empty;

            // FailedObject must be a MetaDataSource; any other object leaves ds null, and reading
            // ds.Editor then throws.
            MetaDataSource ds = LoadSourceExceptionMessage.FailedObject as MetaDataSource;

            //непереносимоя строка (через "\r\n") !!!
            List<string> fields = new List<string>();

            foreach (MetaField field in ds.Editor.HiddenFields)
            {
                // Keeps the first alias of each group Utils.SameText treats as equal, so hidden
                // fields A, B, A give A, B.
                if (!fields.Exists(f => Utils.SameText(f, field.Alias)))
                {
                    fields.Add(field.Alias);
                }
            }

            string strHiddenValue = String.Join(", ", fields);

            // The list and path have single quotes doubled for SQL literals; SourceID and
            // sysUserID go in as written, and GO ends the batch.
            res = String.Format(
            @"
               UPDATE meta_data_source_xml
                  SET body.modify('replace value of (//Editor/@HiddenFields)[1] with ""{0}""')
                      , changed_on = GETDATE()
                      , changed_by = {3}
                  WHERE source_id = {1}
                  AND path = '{2}'" + Environment.NewLine
              + @"GO" + Environment.NewLine,
              strHiddenValue.Replace("'", "''")
            , LoadSourceExceptionMessage.SourceID
            , Utils.ToString(LoadSourceExceptionMessage.SourcePath).Replace("'", "''")
            , sysUserID
            );
            return res;
        }
    }
}
