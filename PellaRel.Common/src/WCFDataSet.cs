/*
 * Packs ADO.NET DataSets and DataTables into DataContract objects for WCF transfer, keeping small
 * tables in memory and writing large ones to temp files. WCFDataSet wraps one WCFDataTable per
 * source table. Each WCFDataTable either holds a copy of its table or writes a file named by its
 * Guid under a shared temp folder. That file holds a length-prefixed schema block followed by one
 * block per row. Deserialize reads the rows back from the file with that Guid under the local temp
 * folder. Dispose and DeleteAllFileStreams follow the NextDataTable chain, and two static helpers
 * round-trip any object through DataContractSerializer bytes.
 */
using System;
using System.Data;
using System.Text;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Data.SqlTypes;
using System.IO;
using System.Xml.Schema;
using System.Dynamic;
using System.Management;



namespace PellaRel.Common
{
    [DataContract]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(WCFDataTable))]
    public class WCFDataSet : IDisposable
    {
        [DataMember]
        public WCFDataTable[] Tables { get; set; }
        public WCFDataSet() { }

        public void Dispose()
        {
            // Failures are swallowed so Dispose can run from finally blocks and after DeleteFiles.
            try { DisposeAllTables(); } catch { }
        }

        //---------------------
        public void SerializeAndDispose(DataSet sourceDataSet)
        {
            // Closes the streams of tables left from an earlier call before the array is replaced.
            DisposeAllTables();
            Tables = new WCFDataTable[sourceDataSet.Tables.Count];
            for (int i = 0; i < sourceDataSet.Tables.Count; ++i)
            {
                Tables[i] = new WCFDataTable();
                // Each table decides by its row count whether to copy itself into memory or write
                // itself to a file; a file-backed table keeps the Guid that gets serialized with
                // it.
                Tables[i].SerializeAndDispose(sourceDataSet.Tables[i]);
            }
            // Only stream handles are closed here; the temp files stay on disk so the serialized
            // Guids can still be read until DeleteFiles runs.
            Dispose();
        }
        //---------------------
        public DataSet DeserializeAndDispose()
        {
            DataSet dataSet = new DataSet();
            // Collects the names of the tables restored so far, so the error text shows how far
            // restoration got.
            StringBuilder sb = new StringBuilder();
            try
            {
                if (Tables != null)
                {
                    foreach (WCFDataTable serializableTable in Tables)
                    {
                        // Tables with in-memory rows are returned as they are; file-backed ones
                        // are read from their Guid-named temp file.
                        DataTable restoredTable = serializableTable.Deserialize();
                        sb.AppendLine(restoredTable.TableName);
                        dataSet.Tables.Add(restoredTable);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new Exception(string.Format("{0}. Deserilaized tables before: {1}", ex.Message, sb));
            }
            finally
            {
                // Runs on success and on failure alike, so the temp files are removed even when a
                // table fails to restore; the returned DataSet holds its rows in memory.
                DeleteFiles();
                Dispose();
            }
            return dataSet;
        }
        //---------------------
        public void DeleteFiles()
        {
            if (Tables == null) return;
            // Each table deletes its own file and the files of every table chained after it
            // through NextDataTable.
            foreach (WCFDataTable serializableTable in Tables)
                serializableTable.DeleteAllFileStreams();
        }
        //---------------------
        private void DisposeAllTables()
        {
            if (Tables != null)
            {
                foreach (WCFDataTable serializableTable in Tables)
                    serializableTable.Dispose();
            }
        }

        //------------------------
        public static Byte[] WCFSerialize(object obj)
        {
            Byte[] objArray = null;

            // The serializer is built for the runtime type of obj, so a null obj throws
            // NullReferenceException; WCFDeSerialize must be given the same type to read the bytes
            // back.
            var serializer = new DataContractSerializer(obj.GetType());

            using (var ms = new System.IO.MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                objArray = ms.ToArray();
            }

            return objArray;
        }
        public static object WCFDeSerialize(Byte[] objArray, Type objType)
        {
            object obj = null;

            var serializer = new DataContractSerializer(objType);

            using (var ms = new System.IO.MemoryStream())
            {
                // The bytes go into a fresh stream, which is rewound to position 0 so ReadObject
                // starts at the first byte.
                ms.Write(objArray, 0, objArray.Length);
                ms.Position = 0;

                obj = serializer.ReadObject(ms);
            }

            return obj;
        }
    }
    //--------------------
    [DataContract]
    [KnownType(typeof(DataTable))]
    [KnownType(typeof(DBNull))]
    [KnownType(typeof(object[]))]
    public class WCFDataTable : IDisposable
    {
        /// <summary>
        /// Temp folder for file-backed tables, set by the static constructor and shared by every
        /// instance.
        /// </summary>
        public static string PathForFiles;
        /// <summary>
        /// Above this row count SerializeAndDispose writes to a file; the same threshold decides
        /// when SerializeAndCloseStreamsAndClearRows forces a garbage collection.
        /// </summary>
        private const int MaxRowsForStoringInMemory = 500;
        /// <summary>
        /// Makes Dispose idempotent, so a second call returns before touching streams or the chain.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Scratch buffer for one serialized row; this and tempStream exist only while OpenStreams
        /// has a file open.
        /// </summary>
        private MemoryStream rowStream;
        private MemoryStream tempStream;
        /// <summary>
        /// The Guid-named file stream; it is null unless OpenStreams has run.
        /// </summary>
        private Stream stream;
        private DataContractSerializer dataTableSerializer;
        private DataContractSerializer dataRowSerializer;
        //---------------------
        [DataMember]
        public string Guid { get; set; }
        [DataMember]
        public DataTable DataTable { get; set; }
        [DataMember]
        public WCFDataTable NextDataTable { get; set; }
        //---------------------
        static WCFDataTable()
        {
            // Builds CommonApplicationData\PellaRel\PellaRel CRM\Temp one level at a time,
            // creating any missing folder along the way.
            var directories = new[] { "PellaRel", "PellaRel CRM", "Temp" };
            var FileStreamsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (var directory in directories)
            {
                FileStreamsFolder = Path.Combine(FileStreamsFolder, directory);
                if (!Directory.Exists(FileStreamsFolder))
                {
                    Directory.CreateDirectory(FileStreamsFolder);
                }
            }
            PathForFiles = FileStreamsFolder;
        }
        //---------------------
        public WCFDataTable() { }
        //---------------------
        public void Dispose()
        {
            // Closes only this object's streams and leaves the file on disk, then disposes the
            // rest of the NextDataTable chain.
            if (isDisposed) return;
            else isDisposed = true;
            CloseStreams();
            if (NextDataTable != null)
            {
                NextDataTable.Dispose();
            }
        }
        //------------------------
        public void SerializeAndCloseStreamsAndClearRows(DataTable sourceDataTable)
        {
            try
            {
                // An empty source is rejected, yet the finally block still closes the streams and
                // clears the table.
                if (sourceDataTable.Rows.Count == 0)
                {
                    throw new Exception(string.Format("SerializeAndCloseStreamsAndClearRows: serializable table '{0}' contains no rows", sourceDataTable.TableName));
                }
                Serialize(sourceDataTable);
            }
            finally
            {
                CloseStreams();
                // Rows are counted before Clear so the threshold reflects what was released, e.g.
                // 400 source rows plus 200 held rows gives 600, which is above 500 and forces a
                // collection.
                int rowsCount = sourceDataTable.Rows.Count;
                sourceDataTable.Clear();
                if (DataTable != null)
                {
                    rowsCount += DataTable.Rows.Count;
                    DataTable.Clear();
                }
                if (rowsCount > MaxRowsForStoringInMemory)
                {
                    GC.Collect();
                }
            }
        }
        //------------------------
        public void SerializeAndDispose(DataTable sourceDataTable)
        {
            try
            {
                // E.g. 501 rows go to a file while 500 rows are copied into DataTable, which
                // leaves the copy independent of the source.
                if (sourceDataTable.Rows.Count > MaxRowsForStoringInMemory)
                {
                    Serialize(sourceDataTable);
                }
                else
                    DataTable = sourceDataTable.Copy();
            }
            finally
            {
                // Closing flushes the file before the object is sent; the Guid stays set so the
                // receiver can find the file.
                Dispose();
            }
        }
        //------------------------
        private void Serialize(DataTable sourceDataTable)
        {
            // Opens the file for writing; GetFile assigns a Guid here if none exists yet.
            OpenStreams(false);
            // A schema-only Clone is written first so the reader can rebuild the columns before
            // adding rows.
            var tempByteArray = SerializeToTempStream(dataTableSerializer, sourceDataTable.Clone());
            // Each block is an 8-byte length in machine byte order followed by the serialized XML,
            // e.g. a 1200-byte schema gives 8 length bytes and then 1200 bytes.
            stream.Write(tempByteArray, 0, tempByteArray.Length);
            tempStream.WriteTo(stream);
            //record serialization
            foreach (DataRow row in sourceDataTable.Rows)
            {
                // Rows are wrapped as WCFDataRow so only their item arrays are written, each as
                // its own length-prefixed block.
                var dataRow = new WCFDataRow(row);
                var tempByteArray1 = SerializeToRowStream(dataRowSerializer, dataRow);
                stream.Write(tempByteArray1, 0, tempByteArray1.Length);
                rowStream.WriteTo(stream);
            }
        }
        //------------------------
        public DataTable Deserialize()
        {
            // Reads from the start of the file.
            return Deserialize(0);
        }
        //------------------------
        public DataTable DeserializeAndDeleteFileStream()
        {
            var result = Deserialize();
            // The file is removed only after its rows are in memory.
            DeleteFileStream();
            return result;
        }
        //------------------------
        public DataTable Deserialize(long startFrompositionInStream)
        {
            // In-memory data wins: the file is read only when a Guid is set and DataTable is null
            // or has no rows.
            DataTable result = DataTable;
            if (Guid != null)
            {
                if (DataTable == null || DataTable.Rows.Count == 0)
                {
                    OpenStreams(true);
                    stream.Position = startFrompositionInStream;
                    // The first block is the schema-only table, which then receives the rows that
                    // follow it.
                    result = GetDataFromStream(dataTableSerializer) as System.Data.DataTable;
                    var dataRow = GetDataFromStream(dataRowSerializer) as WCFDataRow;
                    do
                    {
                        if (dataRow != null)
                        {
                            result.Rows.Add(dataRow.ItemArray);
                        }
                        // Reading stops at the first block that yields null; at end of file Read
                        // leaves the 8 length bytes at zero, so the length is 0 and the loop ends.
                        dataRow = GetDataFromStream(dataRowSerializer) as WCFDataRow;
                    } while (dataRow != null);
                    // A file that holds a schema but no rows is an error, matching the rule that
                    // only non-empty tables are written.
                    if (result.Rows.Count == 0)
                    {
                        throw new Exception(string.Format("WCFDataTable.Deserialize: '{0}' contains no rows", result.TableName));
                    }
                }
            }
            return result;
        }
        //------------------------
        public void DeleteAllFileStreams()
        {
            // Starts with this table and follows NextDataTable until it is null, deleting each
            // file on the way.
            var serTable = this;
            do
            {
                serTable.DeleteFileStream();
                if (serTable.NextDataTable != null)
                    serTable = serTable.NextDataTable;
                else
                    serTable = null;
            } while (serTable != null);
        }
        //------------------------
        public void DeleteFileStream()
        {
            // The file handle is closed first so this object's own stream does not block the
            // delete.
            CloseStreams();
            if (Guid != null)
            {
                try
                {
                    var streamFileName = GetFile();
                    if (File.Exists(streamFileName))
                    {
                        File.Delete(streamFileName);
                    }
                }
                catch { }
                // Guid is cleared even when the delete fails, so later calls no longer refer to
                // that file.
                Guid = null;
            }
        }
        //------------------------
        private void CloseStreams()
        {
            try
            {
                // Each stream is closed in its own try, so a failure on one still lets the others
                // close.
                if (rowStream != null)
                {
                    rowStream.Dispose();
                    rowStream = null;
                }
            }
            catch { }
            try
            {
                if (tempStream != null)
                {
                    tempStream.Dispose();
                    tempStream = null;
                }
            }
            catch { }
            CloseFileStream();
        }
        //------------------------
        private void OpenStreams(bool isReadOnly)
        {
            // Any earlier streams are closed before the file is reopened.
            CloseStreams();
            var streamFileName = GetFile();
            // Reading a missing file fails with its path in the message; writing creates the file
            // instead.
            if (isReadOnly && !File.Exists(streamFileName)) throw new Exception(string.Format("WCFDataTable. File {0} not found!", streamFileName));
            stream = new FileStream(streamFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            Log.LogMessage(string.Format("WCFDataTable. File {0} was opened.", GetFile()), Log.LogLevel.llDebug, "");
            // Both buffers start at 524288 bytes and are reused for every block, growing when a
            // block is larger.
            rowStream = new MemoryStream(2 * 256 * 1024);
            tempStream = new MemoryStream(2 * 256 * 1024);
            dataTableSerializer = new DataContractSerializer(typeof(DataTable));
            dataRowSerializer = new DataContractSerializer(typeof(WCFDataRow));
        }
        //------------------------
        private string GetFile()
        {
            // Assigns a new random Guid on first use, so even a call that only needs the path
            // fixes the file name for this object.
            if (string.IsNullOrEmpty(Guid))
            {
                Guid = System.Guid.NewGuid().ToString();
            }
            return System.IO.Path.Combine(PathForFiles, Guid);
        }
        //------------------------
        private void CloseFileStream()
        {
            try
            {
                if (stream != null)
                {
                    // Pending writes are flushed before the stream is disposed.
                    stream.Flush();
                    stream.Dispose();
                    stream = null;
                }
            }
            catch { }
        }
        //------------------------
        private object GetDataFromStream(DataContractSerializer serializer)
        {
            object data = null;
            var arraySizeByte = new byte[8];
            stream.Read(arraySizeByte, 0, 8);
            // The 8-byte length is narrowed to int, so a block must fit in int range.
            var dataBlockSize = (int)BitConverter.ToInt64(arraySizeByte, 0);
            if (dataBlockSize > 0)
            {
                var arrayData = new byte[dataBlockSize];
                stream.Read(arrayData, 0, dataBlockSize);
                // The block is copied into tempStream, which is truncated first so no bytes from
                // an earlier block remain, and then rewound for ReadObject.
                tempStream.SetLength(0);
                tempStream.Write(arrayData, 0, dataBlockSize);
                tempStream.Position = 0;
                data = serializer.ReadObject(tempStream);
            }
            return data;
        }
        //------------------------
        private byte[] SerializeToTempStream(DataContractSerializer serializer, object obj)
        {
            tempStream.SetLength(0);
            serializer.WriteObject(tempStream, obj);
            // After truncation to zero, Position equals the number of bytes written, which becomes
            // the 8-byte length prefix; the caller then copies the whole buffer with WriteTo.
            return BitConverter.GetBytes(tempStream.Position);
        }
        //-----------------
        private byte[] SerializeToRowStream(DataContractSerializer serializer, object obj)
        {
            rowStream.SetLength(0);
            serializer.WriteObject(rowStream, obj);
            // Same scheme as SerializeToTempStream, but with the row buffer so the schema buffer
            // is left alone.
            return BitConverter.GetBytes(rowStream.Position);
        }
    }
    //------------------------
    [DataContract]
    [KnownType(typeof(DBNull))]
    [KnownType(typeof(object[]))]
    public class WCFDataRow
    {
        [DataMember]
        public object[] ItemArray { get; set; }

        public WCFDataRow(DataRow dataRow)
        {
            // Stores the fresh array that ItemArray returns with the row's current values; DBNull
            // entries are allowed through KnownType.
            ItemArray = dataRow.ItemArray;
        }
    }
}
