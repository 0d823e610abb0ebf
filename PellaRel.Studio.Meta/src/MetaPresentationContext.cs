using System;
using System.Collections.Generic;

namespace PellaRel.Studio.Meta
{
    //Implements context for working with metatdata presentations (get browser, editor, searcher values
    public class PresentationContext
    {
        //Params and their names used when working with contexts
        public static class ParamName
        {
            public const string MasterSourceName = "Master.SourceName";
            public const string MasterObjectID = "Master.ObjectID";
        }

        //different param for showing inactive records
        public const string ShowInactiveRecordsParamName = "ShowInactiveRecords";

        public string MasterSourceName
        {
            get { return Common.Utils.ToString(this[ParamName.MasterSourceName]); }
            // The source name is stored upper-cased, and a null value throws here.
            set { this[ParamName.MasterSourceName] = value.ToUpper(); }
        }

        public string MasterObjectID
        {
            get { return Common.Utils.ToString(this[ParamName.MasterObjectID]); }
            set { this[ParamName.MasterObjectID] = value; }
        }

        //Overrides for standard data source parameters when used DescriptorDataProvider
        public string DataSourceNameOverride;             //override name of server data source used to get values
        public string DataSourceTitleOverride;            //override title of server data source used to get values (used when was opened from browser, for example)
        public string DescriptorFieldsOverride;           //override descriptor field aliases used to get values
        public List<MetaField> SelectFieldsOverride;     //override select field list aliases used to get values
        public bool UniqueValueOverride;                  //return unique values or rows

        public string[] InheritedFields;                  // user defined inherit fields. This means that only the fields from thid list will be transfered from parent to child record.
                                                          // This InheritedFields is a feature of IDP created editor and it holds value only from the editors that are created manualy via IDP, not from 
                                                          // editor created when a user double clicks on a record in the browser.
        public object this[string name]
        {
            get
            {
                // A missing name reads as null instead of throwing.
                if (Params.ContainsKey(name))
                    return Params[name];
                else
                    return null;
            }
            set
            {
                Params[name] = value;
            }
        }

        /// <summary>
        /// Implements storage placeholder for arbitrary parameters values
        /// </summary>
        public Dictionary<string, object> Params;

        /// <summary>
        /// Takes name/value pairs in turn, for example ("Master.ObjectID", "42") gives one entry;
        /// an odd count throws on the last value, and a duplicate name throws in Dictionary.Add.
        /// </summary>
        public PresentationContext(params object[] contextParams)
        {
            Params = new Dictionary<string, object>();

            // Initialize params and their values
            if (contextParams != null)
            {
                for (int i = 0; i < contextParams.Length; i += 2)
                {
                    Params.Add(contextParams[i].ToString(), contextParams[i + 1]);
                }
            }
        }  
    }

    public class EditorPresentationContext : PresentationContext
    {
        public EditorPresentationBehaviour Behaviour;  //editor behavior (specify what kind of object must be created)
        public string CreateFromObjectID;              //specify id of object to create from
        public bool CreateFromObjectSkipChild;         //don't create childs from object
        public string CreateFromDescriptorSuffix;      //some string suffix which can be added to new created object descriptor
        public string ParentEditorSourceID;            //parent editor source id
        public string ParentEditorObjectID;            //parent editor object id

        // initialize context with behaviour
        public EditorPresentationContext(EditorPresentationBehaviour ABehaviour, params object[] AParams)
            : base(AParams)
        {
            // The parameterless constructor passes Default and no params.
            Behaviour = ABehaviour;
        }

        // DEFAULT CONSTRUCTOR
        public EditorPresentationContext()
            : this(EditorPresentationBehaviour.Default) { }
    }
}
