using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Предоставляет коллекцию для нахождение связей межкду одним источников и полями внутри других.
    /// Идея обратного поиска. Используется в основном при дизайнерре, чтобы определить, какие источники ссылаются
    /// на вроцесируемый (таблица доступных полей источника и т.д.). Или у них есть связь по полю, экспроту...
    /// </summary>
    public class MetaDataSourceBackReference
    {
        /// <summary> 
        /// Получает коллекцию объектов, которые ссылаются на заднный источник. 
        /// </summary>
        /// <param name="sourceTarget">Источник, объкет которую ссылаются на него.</param>
        /// <returns>Объект колелкции, в котором хранятся источники, которые ссылаются 
        ///          на передданный в полей которых есть ссылки на искомый.</returns>
        public static Dictionary<MetaDataSource, List<MetaField>> GetBackReferenceFields(MetaDataSource sourceTarget)
        {
          
            // Функция для проверки условия выбовки укатазнного поля
            // IsEmpty(field.Expression) - проверка, что поле не вычисляемое
            Func<MetaField, bool> CheckFieldSource = field =>
            {
                // Calculated fields (with an Expression) never count as references.
                if (!(Utils.IsEmpty(field.Expression)))
                    return false;
               
                if (CompareWithReferredSource(field.SourceName, sourceTarget))
                    return true;

                // Without a direct source name, the field may point through a foreign-key field
                // given by alias. That key field must itself be non-calculated and satisfy its
                // SourceFilter against the target.
                if (!(Utils.IsEmpty(field.SourceNameFieldAlias)))
                {
                    // GetFieldByAlias is assumed to find the alias. A null result would throw on
                    // the Expression access on the next line.
                    MetaField foreignKeyField = field.Table.DataSource.GetFieldByAlias(field.SourceNameFieldAlias);
                    return Utils.IsEmpty(foreignKeyField.Expression) && CheckDataSource(sourceTarget, GetSourceFilterProperty(foreignKeyField));
                }

                return false;
            };

             // Only sources with a base table are scanned, and an empty filter string is passed to
             // CheckByProperties.
             List<MetaField> result = MetaManager
                 .Default
                 .DataSources
                 .Where(ds => CheckDataSource(ds, string.Empty))
                 .SelectMany(ds => GetSourceFields(ds))
                 .Where(f => CheckFieldSource(f))
                 .ToList<MetaField>();

            // Result groups the referring fields by the data source that owns their table. A
            // source with no matching fields has no key.
            Dictionary<MetaDataSource, List<MetaField>> finalResult = new Dictionary<MetaDataSource, List<MetaField>>();
            
            foreach (MetaField field in result)
            {
                // если ключ (источник поля) уже есть в словаре - то мы помещаем в список его значений данный элемент
                if (finalResult.ContainsKey(field.Table.DataSource))
                    finalResult[field.Table.DataSource].Add(field);
                else
                    // Если ключа нет в словаре - создаем его и создаем новый список, как значение ключа с одним элементом
                    finalResult.Add(field.Table.DataSource, new List<MetaField>() { field });
            }

            return finalResult;
        }

        private static bool CheckDataSource(MetaDataSource source, string sourceFilter)
        {
            // IsEmpty(source.BaseTable) - нет прив. таблицы, то он не считается
            // true если таблица указана и источник соответствует свойствам из строки sourceFilter (CheckByProperties)
            return (!Utils.IsEmpty(source.BaseTable)) && source.CheckByProperties(sourceFilter);
        }


        /// <summary>Проверяет, имя источника (от поля) и проверяемый объект (от внешнего воздейстоия)</summary>
        /// <param name="sourceName">Имя источника данных, на который ссылается поле</param>
        /// <param name="referredSource">Проверяемый источник данных</param>
        /// <returns>True, если источник совпадает с проверяемым или проверяемый не задан</returns>
        private static bool CompareWithReferredSource(string sourceName, MetaDataSource referredSource)
        {
            if (Utils.IsEmpty(sourceName))
                return false;

            // A null target matches any non-empty source name. Otherwise it matches by
            // OriginalName, case-insensitively, or through the resolved source's union links.
            return Utils.IsNull(referredSource) ||
                   Utils.SameText(sourceName, referredSource.OriginalName) ||
                   CompareWithReferredSource(MetaManager.Default.GetDataSource(sourceName), referredSource);
        }

        /// <summary>
        /// Сравнивает один источник данных с другим на предмет их соответствия. 
        /// </summary>
        /// <param name="source">Источник данных, который сравнивается с другим.</param>
        /// <param name="referredSource">Источник данных, с которым происходит сравнение.</param>
        /// <returns>True равно полное или неполное соответвествие источников, иначе - false</returns>
        private static bool CompareWithReferredSource(MetaDataSource source, MetaDataSource referredSource)
        {
            if (Utils.IsNull(source))
                return false;


            return (!Utils.IsNull(source))
                   && (!Utils.IsNull(referredSource))
                   && (Utils.SameText(source.OriginalName, referredSource.OriginalName)
                         || Utils.SameText(source.OriginalName, referredSource.Properties["UnionSourceName"])
                            || Utils.SameText(source.Properties["UnionSourceName"], referredSource.OriginalName));

        }

        /// <summary>
        /// Возвращает значение свойства SourceFilter поля
        /// </summary>
        /// <param name="field">Поле источника данных, проверяемое на наличие ссылок.</param>
        /// <returns>Строка со значением. Если поле не содержит свойства, возвращает пустое значения</returns>
        private static string GetSourceFilterProperty(MetaField field)
        {
            if (!field.Properties.ContainsKey("SourceFilter"))
                return string.Empty;

            return field.Properties["SourceFilter"];
        }

        /// <summary>
        /// Для указанного источника данных возвращает поля которые принадлежат ему либо наследуются
        /// </summary>
        /// <param name="source">Источник данных с полями</param>
        /// <returns>Поля которые принадлежат указанному источшику либо наследуются</returns>
        private static List<MetaField> GetSourceFields(MetaDataSource source)
        {
            // A source with no editor contributes no fields. Otherwise the fields come from its
            // base table, its custom table, any extension table, and the ACTIVITY table when the
            // source is an Activity union.
            return source.Editor == null
                       ? new List<MetaField>()
                       : source.Editor.Fields.Where(f => f.Table == source.BaseTable ||
                                                        f.Table == source.CustomTable ||
                                                        (f.Table.Type == MetaTable.TableType.Extension) ||
                                                        (Utils.SameText(source.Properties["UnionSourceName"], "Activity") && Utils.SameText(f.Table.UniqueCode, "ACTIVITY")))
                                                 .ToList<MetaField>();
        }
    }
}
