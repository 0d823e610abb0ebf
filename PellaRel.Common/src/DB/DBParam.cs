namespace PellaRel.Common.DB {
    /// <summary>
    /// A named query parameter, passed among the parameter objects of IDatabaseTransaction's
    /// query methods: DBParam.New("instanceId", instanceId).
    /// </summary>
    public class DBParam {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public static DBParam New(string name, object value) {
            return new DBParam { Name = name, Value = value };
        }
    }
}
