// Stand-in for SQL Server running one T-SQL batch: ScriptDom parses it and the statements the data
// access sends (DECLARE, SET, IF ... IS NULL, BEGIN ... END, INSERT ... SELECT, scalar subqueries)
// run against the tables of EwsStore. Comparisons of text ignore case, as the default collation
// does. Anything else is refused.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mongoose.Ews.Server.Data;

namespace System.Data.SqlClient
{
    internal class TSqlBatch
    {
        private readonly TSqlScript _script;
        private readonly Dictionary<string, object> _variables;
        private int _rowsInserted;

        public TSqlBatch(string commandText, Dictionary<string, object> parameters)
        {
            IList<ParseError> errors;
            _script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(commandText), out errors);
            // Errors here are InvalidOperationException or NotSupportedException. SqlClient raises
            // the server's errors as SqlException.
            if (errors.Count > 0) throw new InvalidOperationException($"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
            _variables = parameters;
            // As on SQL Server, a variable that is neither sent nor declared before its use fails
            // the whole batch before any statement runs.
            _script.Accept(new DeclarationCheck(parameters.Keys));
        }

        public int Execute()
        {
            foreach (var statement in _script.Batches.SelectMany(b => b.Statements)) Run(statement);
            return _rowsInserted;
        }

        private void Run(TSqlStatement statement)
        {
            switch (statement)
            {
                case DeclareVariableStatement declare:
                    // The value is not converted to the declared type, and SET does not convert
                    // either. DECLARE @n nvarchar(3) = 'abcdef' holds 'abcdef' here, where SQL
                    // Server truncates it to 'abc'.
                    foreach (var element in declare.Declarations) _variables[element.VariableName.Value] = element.Value == null ? null : Evaluate(element.Value, null);
                    break;
                case SetVariableStatement set:
                    _variables[set.Variable.Name] = Evaluate(set.Expression, null);
                    break;
                case IfStatement ifStatement:
                    if (IsTrue(ifStatement.Predicate, null)) Run(ifStatement.ThenStatement);
                    else if (ifStatement.ElseStatement != null) Run(ifStatement.ElseStatement);
                    break;
                case BeginEndBlockStatement block:
                    foreach (var inner in block.StatementList.Statements) Run(inner);
                    break;
                case InsertStatement insert:
                    Insert(insert.InsertSpecification);
                    break;
                default:
                    throw new NotSupportedException(statement.GetType().Name + " is not supported by this stand-in.");
            }
        }

        private void Insert(InsertSpecification insert)
        {
            var table = Table(insert.Target);
            var query = (QuerySpecification)((SelectInsertSource)insert.InsertSource).Select;
            if (query.FromClause != null) throw new NotSupportedException("INSERT ... SELECT FROM is not supported by this stand-in.");
            var values = query.SelectElements.Cast<SelectScalarExpression>().Select(e => Evaluate(e.Expression, null)).ToList();
            if (values.Count != insert.Columns.Count) throw new InvalidOperationException("The select list for the INSERT statement contains a different number of items than the insert list.");
            var row = Activator.CreateInstance(table.GetType().GetGenericArguments()[0]);
            Column(row, "Id").SetValue(row, EwsStore.NewId());
            for (var i = 0; i < values.Count; i++)
            {
                var column = Column(row, insert.Columns[i].MultiPartIdentifier.Identifiers.Last().Value);
                column.SetValue(row, ToColumnType(values[i], column.PropertyType, column.Name));
            }
            table.Add(row);
            _rowsInserted++;
        }

        private static IList Table(TableReference reference)
        {
            var name = ((NamedTableReference)reference).SchemaObject.BaseIdentifier.Value;
            // Table names match with case here and the schema is ignored. Under a case-insensitive
            // collation, SQL Server accepts any casing but checks the schema.
            return typeof(EwsStore).GetField(name)?.GetValue(null) as IList
                ?? throw new InvalidOperationException($"Invalid object name '{name}'.");
        }

        private static PropertyInfo Column(object row, string name)
        {
            return row.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new InvalidOperationException($"Invalid column name '{name}'.");
        }

        private static object ToColumnType(object value, Type type, string column)
        {
            if (value == null)
            {
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null) throw new InvalidOperationException($"Cannot insert the value NULL into column '{column}'.");
                return null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private bool IsTrue(BooleanExpression expression, object row)
        {
            switch (expression)
            {
                case BooleanParenthesisExpression parenthesis:
                    return IsTrue(parenthesis.Expression, row);
                case BooleanIsNullExpression isNull:
                    return (Evaluate(isNull.Expression, row) == null) != isNull.IsNot;
                case BooleanBinaryExpression binary when binary.BinaryExpressionType == BooleanBinaryExpressionType.And:
                    return IsTrue(binary.FirstExpression, row) && IsTrue(binary.SecondExpression, row);
                case BooleanComparisonExpression comparison when comparison.ComparisonType == BooleanComparisonType.Equals:
                    return AreEqual(Evaluate(comparison.FirstExpression, row), Evaluate(comparison.SecondExpression, row));
                default:
                    throw new NotSupportedException(expression.GetType().Name + " is not supported by this stand-in.");
            }
        }

        private static bool AreEqual(object first, object second)
        {
            // A comparison with NULL is never true.
            if (first == null || second == null) return false;
            // Trailing spaces count here, so 'a' = 'a ' is false. SQL Server pads the shorter
            // string and finds the two equal.
            if (first is string || second is string) return string.Equals(Convert.ToString(first, CultureInfo.InvariantCulture), Convert.ToString(second, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            return Convert.ToDecimal(first, CultureInfo.InvariantCulture) == Convert.ToDecimal(second, CultureInfo.InvariantCulture);
        }

        private object Evaluate(ScalarExpression expression, object row)
        {
            switch (expression)
            {
                case VariableReference variable:
                    // A variable declared in a branch that did not run is missing here, so reading
                    // it throws KeyNotFoundException. SQL Server declares it for the whole batch
                    // and reads it as NULL.
                    return _variables[variable.Name];
                case IntegerLiteral integer:
                    // A literal past the int range, such as 3000000000, throws OverflowException
                    // here. SQL Server reads it as a decimal.
                    return int.Parse(integer.Value, CultureInfo.InvariantCulture);
                case StringLiteral text:
                    return text.Value;
                case NullLiteral _:
                    return null;
                case ParenthesisExpression parenthesis:
                    return Evaluate(parenthesis.Expression, row);
                case ColumnReferenceExpression column when row != null:
                    var property = Column(row, column.MultiPartIdentifier.Identifiers.Last().Value);
                    var value = property.GetValue(row);
                    return value is Enum ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : value;
                case ScalarSubquery subquery:
                    return SelectScalar((QuerySpecification)subquery.QueryExpression);
                case FunctionCall call when call.FunctionName.Value.Equals("GETUTCDATE", StringComparison.OrdinalIgnoreCase) && call.Parameters.Count == 0:
                    return DateTime.UtcNow;
                case CastCall cast:
                    return ToText(Evaluate(cast.Parameter, row), cast.DataType, null);
                case ConvertCall convert:
                    return ToText(Evaluate(convert.Parameter, row), convert.DataType, convert.Style == null ? (int?)null : Convert.ToInt32(Evaluate(convert.Style, row), CultureInfo.InvariantCulture));
                case BinaryExpression add when add.BinaryExpressionType == BinaryExpressionType.Add:
                    var first = Evaluate(add.FirstExpression, row);
                    var second = Evaluate(add.SecondExpression, row);
                    if (first == null || second == null) return null;
                    if (first is string && second is string) return (string)first + (string)second;
                    throw new NotSupportedException("Only text is added by this stand-in.");
                default:
                    throw new NotSupportedException(expression.GetType().Name + " is not supported by this stand-in.");
            }
        }

        /// <summary>
        /// The single value of a one-column SELECT with a WHERE clause; NULL when no row matches.
        /// </summary>
        private object SelectScalar(QuerySpecification query)
        {
            if (query.FromClause == null || query.FromClause.TableReferences.Count != 1 || query.SelectElements.Count != 1) throw new NotSupportedException("Only a one-column SELECT from one table is supported by this stand-in.");
            var column = ((SelectScalarExpression)query.SelectElements[0]).Expression;
            var values = Table(query.FromClause.TableReferences[0]).Cast<object>()
                .Where(row => query.WhereClause == null || IsTrue(query.WhereClause.SearchCondition, row))
                .Select(row => Evaluate(column, row)).ToList();
            if (values.Count > 1) throw new InvalidOperationException("Subquery returned more than 1 value.");
            return values.FirstOrDefault();
        }

        /// <summary>
        /// CAST and CONVERT to the text types; style 126 writes a date as ISO 8601.
        /// </summary>
        private static object ToText(object value, DataTypeReference type, int? style)
        {
            var sqlType = (type as SqlDataTypeReference)?.SqlDataTypeOption;
            if (sqlType != SqlDataTypeOption.NVarChar && sqlType != SqlDataTypeOption.VarChar) throw new NotSupportedException("Only conversion to text is supported by this stand-in.");
            if (value == null) return null;
            var text = value is DateTime && style == 126
                ? ((DateTime)value).ToString(((DateTime)value).Millisecond == 0 ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            var length = ((SqlDataTypeReference)type).Parameters.FirstOrDefault();
            // Without a length the whole text is kept here. SQL Server cuts CAST and CONVERT to
            // nvarchar or varchar at 30 characters.
            return length == null || length is MaxLiteral ? text : text.Substring(0, Math.Min(text.Length, int.Parse(length.Value, CultureInfo.InvariantCulture)));
        }

        private class DeclarationCheck : TSqlFragmentVisitor
        {
            private readonly HashSet<string> _known;

            public DeclarationCheck(IEnumerable<string> parameters)
            {
                _known = new HashSet<string>(parameters, StringComparer.OrdinalIgnoreCase);
            }

            public override void Visit(DeclareVariableElement node)
            {
                _known.Add(node.VariableName.Value);
            }

            public override void Visit(VariableReference node)
            {
                if (!_known.Contains(node.Name)) throw new InvalidOperationException($"Must declare the scalar variable \"{node.Name}\".");
            }
        }
    }
}
