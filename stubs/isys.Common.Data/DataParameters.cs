// Stand-in for the maker's isys.Common.Data, which cannot be had here: the parameter, join and key types
// that MainDataLayer takes and returns.

namespace isys.Common.Data
{
    /// <summary>
    /// A value bound to @Name in the SQL; with no criteria given it also becomes "Name = @Name".
    /// </summary>
    public class DataParameter
    {
        public enum ParamDirection { Input }

        public DataParameter(string name, object value, ParamDirection direction = ParamDirection.Input)
        {
            Name = name;
            Value = value;
            Direction = direction;
        }

        public string Name { get; }
        public object Value { get; }
        public ParamDirection Direction { get; }
    }

    /// <summary>
    /// Joins table2 on table1.field1 = table2.field2.
    /// </summary>
    public class JoinParameters
    {
        public enum JoinType { Inner }

        public JoinParameters(string table1, string field1, string table2, string field2, JoinType type)
        {
            Table1 = table1;
            Field1 = field1;
            Table2 = table2;
            Field2 = field2;
            Type = type;
        }

        public string Table1 { get; }
        public string Field1 { get; }
        public string Table2 { get; }
        public string Field2 { get; }
        public JoinType Type { get; }
    }

    /// <summary>
    /// A key column with the value an object holds in it, or the key the database gave a new row.
    /// </summary>
    public class KeyFieldProperty
    {
        public KeyFieldProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }
}
