using System.Data;
using System.Data.Common;

namespace Iris.SyncProvider.IrisAPIProvider
{
    /// <summary>
    /// A named value for an IrisAPICommand, put in place of its name in the WHERE clause.
    /// </summary>
    public class IrisAPIParameter : DbParameter
    {
        public IrisAPIParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.Object;
        }
    }
}
