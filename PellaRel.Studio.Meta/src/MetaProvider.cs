using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PellaRel.Common;
using System.Threading;
using PellaRel.Studio.Meta.ExceptionAdjuster;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Базовый класс предоставляет доступ к объектам метаописания системы.
    /// </summary>
    public abstract class MetaProvider : IDisposable
    { 
        public const int SpecialOffsetForDictionarySetSources = 10000;

        /// <summary>
        /// Устанавливает формат скриптов для очистки.
        /// </summary>
        private readonly string clearScriptTemplate =
            @"
               UPDATE meta_data_source_xml
                  SET   body.modify('delete //{0}[@{1}=""{2}""]')
                      , changed_on = GETDATE()
                      , changed_by = @sysUserID
                WHERE source_id = {3}
                  AND path = '{4}'";

        private int lastObjectId;
        private volatile bool isDisposed = false;

        protected MetaModule[] modulesCache;

        protected volatile bool isInitialized = false;
        private volatile bool isRefreshing = false;

        protected MetaDataSource[] sourcesCache;

        /// <summary>
        /// Minimum interval between two database checks for metadata changes.
        /// </summary>
        private static readonly TimeSpan checkOfMetadataChangesPeriod = new TimeSpan(0, 0, 5);
        private Dictionary<string, string> errorsInRefreshMethod = new Dictionary<string, string>();
        private DateTime lastCheckOfMetadataChanges = DateTime.Now;
        private object dictionaryLoaderLocker = new object();
        protected object commonSourcesLocker = new object();
        
        protected DateTime? maxChangedOn = null;
        protected bool IsRefreshByDefault = true;
        internal ReaderWriterLockSlim MetaRefreshLocker = new ReaderWriterLockSlim();
        public MetaProvider()
        {
            ClearScripts = new List<string>();
            ErrorsInRefreshMethod = new Dictionary<string, string>();
            ExceptionAdjustCollector = new SourcesExceptionAdjustCollector();
        }

        /// <summary>
        /// Флаг определяет, загружается ли в данный момент метаописание AS-прокси. Флаг
        /// необходим для предотвращения циклической зависимости, вызванной тем, что в 
        /// AS-прокси могут содержаться ссылки на объекты, которые в свою очередь содержат
        /// ссылки AS-прокси и т.д.
        /// </summary>
        protected bool IsRefreshing
        {
            get { return isRefreshing; }
            set { isRefreshing = value; }
        }

        public string PreferredPath = "";
        public string SettingsText = "";

        public bool IsUpdateAfterLoadEnabled = true;

        public object LocalCacheContextOfUsing;

        /// <summary>
        /// Метод прозводит инициализацию метаинформации для её дальнейшего использования.
        /// </summary>
        public void Init()
        {
            Init(null);
        }
        /// <summary>
        /// Устанавливает обработчик ошибок, возникших при проведении Merge полей DataSource
        /// </summary>
        public SourcesExceptionAdjustCollector ExceptionAdjustCollector { get; private set; }

        /// <summary>
        /// Содержит данные об ошибках, возникших при выполнении метода Refresh. Требуется для того, чтобы
        /// показать только обнаруженные при последнем обновлении ошибки.
        /// </summary>
        public Dictionary<string, string> ErrorsInRefreshMethod { get; private set; }


        /// <summary>
        /// Метод прозводит инициализацию метаинформации для её дальнейшего использования.
        /// </summary>
        public virtual void Init(Action contextAssigner, bool skipUnknownSources = false)
        {
            // The base implementation only throws; every provider must override Init.
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Проверяет, изменилась ли метаинформация.
        /// </summary>
        /// <param name="connection">Соединение с базой данных.</param>
        /// <returns>Результат проверки.</returns>
        internal bool CheckIfMetadataChangedAndRefresh(IDatabaseConnection connection, bool forceRefresh = false)
        {
            return CheckIfMetadataChangedAndRefresh(connection, null, forceRefresh);
        }

        /// <summary>
        /// Проверяет, изменилась ли метаинформация.
        /// </summary>
        /// <param name="connection">Соединение с базой данных.</param>
        /// <returns>Результат проверки.</returns>
        internal bool CheckIfMetadataChangedAndRefresh(IDatabaseConnection connection, Action contextAssigner, bool forceRefresh = false)
        {
            bool result = false;

            // The write lock covers the whole throttle check, query and reload, so readers using
            // MetaRefreshLocker wait until Init finishes. With the default no-recursion policy of
            // ReaderWriterLockSlim, Init must not take this write lock again on the same thread,
            // or it throws LockRecursionException.
            MetaRefreshLocker.EnterWriteLock();
            try
            {

                if (!forceRefresh)
                {
                    // Если со времени последней проверки на изменение метаинформации
                    // прошло еще не достаточно времени, то юзаем старый кэш

                    if (DateTime.Now.Subtract(lastCheckOfMetadataChanges).Ticks < checkOfMetadataChangesPeriod.Ticks)
                        return result;
                }

                // This is stamped before querying the database, so a failed query still postpones
                // the next check by the full period.
                lastCheckOfMetadataChanges = DateTime.Now;

                using (IDatabaseTransaction TRN = connection.GetTransaction())
                {
                    if (IsNeedRefresh(TRN))
                    {
                        // заменяем ConnectionName на текущее соединение
                        string oldSettings = this.SettingsText;
                        // Case-insensitive match of everything after "ConnectionName =" up to the
                        // end of the line. Replacing it with a temporary registered name makes
                        // Init reuse the caller's connection instead of opening one from the
                        // settings.
                        Regex re = new Regex(@"(?i)(?<=ConnectionName[\s]*=[\s]*).*(?=[\r\n]|$)");
                        // A GUID-based name cannot collide with a connection already registered in
                        // ConnectionManager.
                        string tempConnection = "temp_" + Guid.NewGuid().ToString();
                        bool isRegistered = false;
                        if (re.Match(oldSettings) != null)
                        {
                            this.SettingsText = re.Replace(oldSettings, tempConnection);

                            ConnectionManager.Register(tempConnection, connection);
                            isRegistered = true;
                        }

                        try
                        {
                            Init(contextAssigner);
                            result = true;
                        }
                        finally
                        {
                            // Runs even when Init throws. The settings text is restored and the
                            // temporary registration removed, the exception propagates and the
                            // method never returns true.
                            this.SettingsText = oldSettings;

                            if (isRegistered)
                            {
                                ConnectionManager.UnRegister(tempConnection);
                            }
                        }
                    }
                }
                
            }
            finally
            {
                MetaRefreshLocker.ExitWriteLock();
            }

            return result;
        }

        public int GenerateNewObjectId()
        {
            // Interlocked keeps IDs unique across threads. The first call returns 1, and after
            // int.MaxValue the counter wraps to int.MinValue.
            return Interlocked.Increment(ref lastObjectId);
        }

        /// <summary>
        /// Добавляет модуль к текущей метаинформации и возвращает его.
        /// </summary>
        /// <param name="module">Модуль.</param>
        /// <returns>Добавленный в кэш модуль.</returns>
        public virtual MetaModule AddModule(MetaModule module)
        {
            throw new Exception("Call to abstract method!");
        }
        
        /// <summary>
        /// Возвращает модуль по его имени.
        /// </summary>
        /// <param name="name">Имя запрашиваемого модуля.</param>
        /// <returns></returns>
        public virtual MetaModule GetModule(string name)
        {
            throw new Exception("Call to abstract method!");
        }
        
        /// <summary>
        /// Добавляет источник метаинформации в кэш.
        /// </summary>
        /// <param name="path">Каталог, в котором источник метаинформации лежит в файловой системе.</param>
        /// <param name="source">Источник метаинформации.</param>
        /// <param name="transaction">Транзакция с БД.</param>
        /// <param name="sysUserID">id системного пользователя</param>
        /// <returns>Добавленный в кэш источник метаинформации.</returns>
        /// <remarks>Если источник метаинформации содержит в себе другие источники, то они
        /// также добавляются в кэш (рекурсивно).</remarks>
        public virtual MetaDataSource AddDataSource(string path, MetaDataSource source, object transaction, object sysUserID)
        {
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Добавляет источник метаинформации в кеш
        /// </summary>
        /// <param name="source">Источник метаинформации</param>
        public virtual void AddDataSourceToCache(MetaDataSource source)
        {
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Возвращает источник метаинформации по имени.
        /// </summary>
        /// <param name="name">Имя запрашиваемого источника метаинформации.</param>
        /// <returns>Запрашиваемый источник метаинформации. Если такого источника не
        /// существует, то возвращается null.</returns>
        public virtual MetaDataSource GetDataSource(string path, string name)
        {
            throw new Exception("Call to abstract method!");
        }


        /// <summary>
        /// Возвращает источник метаинформации по имени.
        /// </summary>
        /// <param name="name">Имя запрашиваемого источника метаинформации.</param>
        /// <returns>Запрашиваемый источник метаинформации. Если такого источника не
        /// существует, то возвращается null.</returns>
        public virtual MetaDataSource GetDataSource(string name)
        {
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Возвращает источник метаинформации по id.
        /// </summary>
        /// <param name="id">Имя запрашиваемого источника метаинформации.</param>
        /// <returns>Запрашиваемый источник метаинформации. Если такого источника не
        /// существует, то возвращается null.</returns>
        public virtual MetaDataSource GetDataSourceByID(object id)
        {
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Возвращает источник метаинформации по имени.
        /// </summary>
        /// <param name="name">Имя запрашиваемого источника метаинформации.</param>
        /// <returns>Запрашиваемый источник метаинформации. Если такого источника не
        /// существует, то возвращается null.</returns>
        public virtual MetaDataSource GetDataSourceByTitle(string name)
        {
            throw new Exception("Call to abstract method!");
        }

        /// <summary>
        /// Метаинформация источника данных.
        /// </summary>
        public virtual MetaDataSource[] DataSources
        {
            get
            {
                throw new Exception("Call to abstract method!");
            }
        }

        /// <summary>
        /// Имена источников данных.
        /// </summary>
        public virtual string[] DataSourceNames
        {
            get
            {
                throw new Exception("Call to abstract method!");
            }
        }

        /// <summary>
        /// Имена источников данных с указанием версии.
        /// </summary>
        public virtual string[] DataSourceVersionNames
        {
            get
            {
                throw new Exception("Call to abstract method!");
            }
        }

        //--------------------------------------------------------------------------------

        /// <summary>
        /// Метаинформация модуля.
        /// </summary>
        public virtual MetaModule[] Modules
        {
            get
            {
                throw new Exception("Call to abstract method!");
            }
        }

        /// <summary>
        /// Имена модулей.
        /// </summary>
        public virtual string[] ModuleNames
        {
            get
            {
                throw new Exception("Call to abstract method!");
            }
        }

        public List<string> ClearScripts { get; private set; }

        //--------------------------------------------------------------------------------

        /// <summary>
        /// Добавляет скрипт для удаления всех атрибутов, присутствующих в Delta & DeltaException в XML базе данных
        /// </summary>
        /// <param name="source">DataSource</param>
        /// <param name="deltaException">Атрибут</param>
        public void AddClearScript(MetaDataSource source, XmlDeltaException deltaException)
        {
            this.ClearScripts.Add(string.Format(clearScriptTemplate, EscapeSqlText(deltaException.Type), EscapeSqlText(deltaException.Name), EscapeSqlText(deltaException.Value), source.ID,
                                            EscapeSqlText(source.Path)));
        }

        private static string EscapeSqlText(object value)
        {
            // Doubles single quotes for use inside SQL string literals. Convert.ToString turns a
            // null object into an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Проверка, нужно ли обновление метаинформации
        /// </summary>
        /// <param name="TRN">Транзакция для доступа к БД.</param>
        /// <returns>True - нужно обновить, False - обновлять не нужно</returns>
        public bool IsNeedRefresh(IDatabaseTransaction TRN)
        {
            // Returns false until maxChangedOn has been recorded, so no reload happens before a
            // first load has stored a timestamp. A null result from the database also yields
            // false. Only a strictly later timestamp triggers a reload.
            if (maxChangedOn.IsNull())
            {
                return false;
            }

            DateTime? newMaxChangedOn = GetMaxChangedOn(TRN);
            
            if (!newMaxChangedOn.IsNull())
            {
                if (maxChangedOn.IsNull() ||
                    !maxChangedOn.IsNull() && !maxChangedOn.IsNull() && newMaxChangedOn > maxChangedOn)
                {
                    Log.LogMessage(
                        String.Format("MetaDataSources were changed ('{1}' > '{0}')", maxChangedOn, newMaxChangedOn),
                        Log.LogLevel.DEBUG);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Обновление метаинформации.
        /// </summary>
        public virtual void Refresh()
        {
            Refresh(null);
        }
        
        /// <summary>
        /// Update data sources metadata.
        /// </summary>
        public virtual void Refresh(Action contextAssigner, bool skipUnknownSources = false)
        {
            // обновляем контейнер ошибок
            this.ErrorsInRefreshMethod.Clear();
        }
        
        public virtual List<MetaDataSource> GetCalendarOwnerList()
        {
            // Distinct keeps each owner once even when several relations point to the same source.
            // Relations without a source are dropped.
            return DataSources.Where(ds => !ds.Calendar.IsNull() && ds.Calendar.Active)
                // нашли объекты, которые имеют календари (не владельцы могут иметь календарный тип)
                .SelectMany(ds => ds.Calendar.CalendarRelations)
                // нашли связи - количество объектов с 3-мя связями приравняем к количеству связей
                .Select(cr => cr.RelationSource)
                // нашли сами объекты
                .Where(ds => !ds.IsNull())
                .Distinct().ToList();
        }
        
        public virtual List<MetaDataSource> GetCalendarObjectList()
        {
            return
                DataSources.Where(ds => !ds.Calendar.IsNull() && ds.Calendar.Active)
                    // нашли объекты с календарями (без проверки, является ли он владельцем)
                    .ToList();
        }
        
        public virtual MetaSourceCalendarRelation GetCalendarRelationByName(object name)
        {
            string _name = Utils.ToString(name);
            
            // Returns the first non-empty relation found in DataSources order, or null if none
            // matches.
            return
                DataSources.Where(ds => !ds.Calendar.IsNull() && ds.Calendar.Active)
                    // нашли объекты с календарями (без проверки, является ли он владельцем)
                    .Select(ds => ds.Calendar.GetRelationByName(_name))
                    .Where(r=>!r.IsEmpty()).FirstOrDefault();
        }

        //--------------------------------------------------------------------------------

        /// <summary>
        /// Загружает источник метаинформации для соответствующего провайдера.
        /// </summary>
        /// <param name="preferredPath">Каталог, где хранится путь к метаинформации.</param>
        /// <param name="settings">Настройки провайдера.</param>
        /// <returns>Созданный проайдер метаинформации.</returns>
        public static MetaProvider LoadMetaProvider(string preferredPath, string settings)
        {
            return LoadMetaProvider(preferredPath, settings, null);
        }

        /// <summary>
        /// Загружает источник метаинформации для соответствующего провайдера.
        /// </summary>
        /// <param name="preferredPath">Каталог, где хранится путь к метаинформации.</param>
        /// <param name="settings">Настройки провайдера.</param>
        /// <returns>Созданный проайдер метаинформации.</returns>
        public static MetaProvider LoadMetaProvider(string preferredPath, string settings, Action contextAssigner)
        {
            Log.LogMessage("LoadMetaProvider...\n\n" + 
                "<<  preferredPath: " +
                preferredPath + "\n  settings: " + settings + "\n>>");
            
            // Конструируем путь к файлу
            string assemblyFile = Utils.GetOptionFromText(settings, "AssemblyFileName");
            // The exception text includes the trimmed settings so the missing option can be
            // located.
            if (Utils.IsEmpty(assemblyFile))
                throw new Exception("'AssemblyFileName' option is required!\n\n" + 
                    "<<\n" + settings.Trim() + "\n>>");

            // Загружаем сборку и ищем в ней класс, производный от MetaProvider
            Assembly asm = Assembly.LoadFrom(assemblyFile);

            Type[] exportedTypes = asm.GetExportedTypes();
            for (int i = 0; i < exportedTypes.Length; i++)
            {
                Type type = exportedTypes[i];
                if (type.IsSubclassOf(typeof(MetaProvider)))
                {
                    // Only a public parameterless constructor is found here; otherwise the loop
                    // stops with an exception.
                    ConstructorInfo ctr = type.GetConstructor(new Type[0]);

                    if (Utils.IsNull(ctr))
                        throw new Exception(string.Format("Type '{0}' should have constructor without parameters!", type.Name));

                    // Создаем экземпляр этого класса
                    MetaProvider provider = ctr.Invoke(null) as MetaProvider;

                    // Инициализируем и вовращаем
                    provider.SettingsText = settings;
                    provider.PreferredPath = preferredPath;
                    provider.Init(contextAssigner);

                    return provider;
                }
            }

            // Не нашли класса производного от MetaProvider, выдаем исключение
            throw new Exception(string.Format("Failed to find class derived from '{0}' in assembly '{1}'."
                , typeof(MetaProvider).Name, asm.Location));
        }

        public MetaDataSource CreateSourceForDictionarySet(string masterDictionaryXml, int dictionarySetID, string dictionarySetName, string dictionarySetTitle)
        {
            MetaDataSource source = new MetaDataSource(this);
            source.LoadXmlText(masterDictionaryXml);
            // The offset moves dictionary-set IDs into their own range; for example, set 7 gets
            // source ID 10007.
            source.ID = dictionarySetID + SpecialOffsetForDictionarySetSources;

            source.OriginalName = "Dictionary" + Utils.UnderscoredToCamelCase(dictionarySetName);
            source.Title = "(Dictionary) " + dictionarySetTitle;

            // Dictionary-set sources never take part in merging and are shown read-only in the
            // browser.
            source.OriginalProperties["Merge.IsMergeSource"] = Utils.ToString(false);
            source.OriginalProperties["BrowserLayout.ReadOnly"] = Utils.ToString(true);

            // Restricts rows to this set by name. Quotes in the name are doubled for the SQL
            // literal, and a null name becomes an empty string.
            source.ServerFilter = "DICTIONARY_SET_ID = \n" +
"(\n" +
"SELECT ID\n" +
"  FROM DICTIONARY_SET WITH(NOLOCK)\n" +
" WHERE DICTIONARY_SET_NAME = '" + (dictionarySetName ?? string.Empty).Replace("'", "''") + "'\n" +
")";

            // Called only after every property is set, so the update sees the final values.
            source.Update(false);

            return source;
        }

        /// <summary>
        /// Создает datasource'ы для слоуварей наборов, используя дополнительное соединение к БД
        /// </summary>
        public List<MetaDataSource> GenerateDictionarySources()
        {
            // Without a default connection there is no database access and the result is an empty
            // list.
            if (ConnectionManager.Default == null)
                return new List<MetaDataSource>();
            using (var connection = this.CreateConnection())
            {
                return GenerateDictionarySources(connection);
            }
        }

        /// <summary>
        /// Создает datasource'ы для слоуварей наборов, используя переданое соединение
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public List<MetaDataSource> GenerateDictionarySources(IDatabaseConnection connection)
        {
            List<MetaDataSource> sources = new List<MetaDataSource>();
            if (connection == null)
                return sources;

            DataTable dict_sets;
            MetaDataSource masterDictSource;

            using (IDatabaseTransaction TRN = connection.GetTransaction())
            {
                dict_sets = TRN.GetDataTableFromQuery("\r\n" +
@"                   SELECT id 
                        , dictionary_set_name
                        , description
                     FROM dictionary_set WITH(NOLOCK)
                ");

                // With no dictionary sets, the method returns before the master source is looked
                // up or rendered.
                if (dict_sets.Rows.Count == 0)
                {
                    return sources;
                }
            }
            // DictionaryValue should be refreshed here to get correct xml text.

            masterDictSource = this.GetDataSource("DictionaryValue");
            // The master source is updated only when its editor has no fields yet, so the rendered
            // XML contains them.
            if (masterDictSource.Editor.Fields.Count < 1)
            {
                masterDictSource.Update(false);
            }
            string overrideMode = masterDictSource.OverrideMode;
            string masterDictionaryXml;
            try
            {
                // OverrideMode is cleared only while the XML is rendered and is restored in
                // finally, even if rendering throws. The same rendered text is reused as the
                // template for every dictionary set.
                masterDictSource.OverrideMode = string.Empty;
                masterDictionaryXml = masterDictSource.GetXml().Render();
            }
            finally
            {
                masterDictSource.OverrideMode = overrideMode;
            }

            // Rows are processed in parallel, so the order of the returned list does not follow
            // the query order. The lock is needed because List<T> is not thread-safe. An exception
            // in any iteration surfaces as an AggregateException.
            Parallel.ForEach(dict_sets.Rows.Cast<DataRow>()
                , row =>
                {
                    int id = Utils.ToInt(row["id"]);
                    string name = Utils.ToString(row["dictionary_set_name"]);
                    string title = Utils.ToString(row["description"]);

                    MetaDataSource childSource = CreateSourceForDictionarySet(masterDictionaryXml, id, name, title);

                    lock (dictionaryLoaderLocker)
                    {
                        sources.Add(childSource);
                    }
                });

            return sources;
        }

        /// <summary>
        /// Blocks, polling every 2 seconds, until initialization completes, a refresh is in
        /// progress or the provider is disposed. The refreshing exit lets code reached during a
        /// reload proceed, matching the cycle guard described for IsRefreshing.
        /// </summary>
        protected void WaitForInitialization()
        {
            // ждем пока не закончится инициализация (процесс в другой нити)
            while (!isInitialized && !isRefreshing && !isDisposed)
            {
                Thread.Sleep(2000);
                Log.LogMessage("MetaProvider: we are wating for initialization", Log.LogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Выполняет добавление метаинформации к источнику.
        /// </summary>
        /// <param name="xml">Метаинформация в формате XML.</param>
        /// <param name="source">Источник метаинформации.</param>
        /// <param name="mergeDeltaExceptions">Атрибуты Delta и DeltaException, сформированные при проведении Merge параметров Datasource</param>
        /// <param name="mergeErrors">Сообщения об ошибках, возникших при выполнении слияния информации (для отображения)</param>
        protected virtual void LoadXmlInDatasource(string xml, MetaDataSource source, List<XmlDeltaException> mergeDeltaExceptions, List<string> mergeErrors)
        {
            // Загружаем в источник Xml.
            source.LoadXmlText(xml, mergeDeltaExceptions, mergeErrors);

            // Если существуют ошибки, то добавляем их в словарь ошибок при обновлении метаданных
            if (mergeErrors.Count > 0)
            {
                StringBuilder buffer = new StringBuilder();
                int num = 1;

                // Entries are numbered from 1, with a blank line between them.
                for (int k = 0; k < mergeErrors.Count; k++)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.AppendLine(String.Empty);
                    }

                    buffer.AppendLine(String.Format("    [ {0} ] - {1}", num++, mergeErrors[k]));
                }

                // Dictionary.Add throws ArgumentException if a source with the same OriginalName
                // already has an entry since the last Clear in Refresh.
                ErrorsInRefreshMethod.Add(source.OriginalName, String.Format(@"//--------------------------------------------------------------------------" +
                    Environment.NewLine + "Datasource: '{0}'." + Environment.NewLine + 
                    "<<" + Environment.NewLine + Environment.NewLine + "{1}" + Environment.NewLine + ">>" +
                    Environment.NewLine + 
                    @"//--------------------------------------------------------------------------", source.OriginalName, buffer.ToString()));
            }

            // Добавляем в заранее составленный скрипт очистки xml базы данных от атрибутов DELTA и DELTA_EXCEPTION
            foreach (XmlDeltaException deltaException in mergeDeltaExceptions)
                this.AddClearScript(source, deltaException);
        }

        /// <summary>
        /// Возвращает дату последнего обновления метаданных
        /// </summary>
        /// <param name="TRN"></param>
        /// <returns></returns>
        protected DateTime? GetMaxChangedOn(IDatabaseTransaction TRN)
        {
            // MAX over an empty table gives no date, which is returned here as null.
            return (DateTime?) (object) TRN.GetScalarFromQuery("\r\n" +
@"                    SELECT MAX(changed_on)
                      FROM meta_data_source_xml WITH(NOLOCK)
                    ").NVL( null);
        }

        protected IDatabaseConnection CreateConnection()
        {
            return ConnectionManager.CreateAndOpenConnectionBasedOnDefault();
        }

        //----------------------------------------------------------------------------

        ~MetaProvider()
        {
            // The finalizer passes false, so Disposing never runs on the finalizer thread and
            // isDisposed is not set there.
            Dispose(false);
        }

        /// <summary>
        /// Освобождение приватных ресурсов
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disposing();
            }
        }

        /// <summary>
        /// Освобождение управляемых ресурсов. Обычно здесь освобождают объекты, которые реализуют IDisposable
        /// </summary>
        protected virtual void Disposing()
        {
            isDisposed = true;
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed first, so an explicit Dispose never leads to a second
            // pass through the finalizer.
            GC.SuppressFinalize(this);
            Dispose(true);
        }
    }
}
