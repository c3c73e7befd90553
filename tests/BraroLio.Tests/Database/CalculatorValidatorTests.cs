/*
 * Checks CalculatorValidator against structures read from a test database. Formulas refer to
 * columns as {base_<id>.col_<id>} and {child_<id>.col_<id>}. Valid ones must pass, and invalid
 * ones must throw with their message filed under the column id the test passes in. Each test gets
 * a new tenant with its own seeded rows. The calculator logs into ErrorLog, so a passing formula
 * is also checked for errors it logged without throwing. BaseStructures answers base lookups
 * straight from the database.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class CalculatorValidatorTests
{
    private readonly DatabaseFixture _db;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own tenant and seed.
    /// </summary>
    private readonly string _tenant = DatabaseFixture.NewTenant();
    private readonly Seed _seed;
    private readonly ErrorLog _log = new();

    public CalculatorValidatorTests(DatabaseFixture db)
    {
        _db = db;
        _seed = Seed.Create(_db.Context(_tenant));
    }

    /// <summary>
    /// A new validator on the given context. Its calculator writes to the shared _log.
    /// </summary>
    private CalculatorValidator Validator(BraroLioDbContext context) =>
        new(context, new Calculator(_log, new BaseStructures(context)));

    [Fact]
    public async Task Valid_formulas_on_structures_from_the_database_pass()
    {
        using var context = _db.Context(_tenant);
        var structure = await DatabaseHelpers.GetDataStructureAsync(context, _seed.Base.Id);

        // 7 is the column id that errors are filed under, as the theory below checks.
        Assert.True(Validator(context).ValidateCalculation(
            $"{{base_{_seed.Base.Id}.col_{_seed.Amount.Id}}} * 2 + SUM({{child_{_seed.ChildTarget.Id}.col_{_seed.Price.Id}}})", "0", DataType.Number, structure, 7));
        Assert.True(Validator(context).ValidateConnectDataSetCalculation(
            $"AVG({{base_{_seed.Base.Id}.col_{_seed.Amount.Id}}}) / 2", _seed.DataSet.Id));
        // The calculator falls back to the default value on errors it only logs: none was logged.
        Assert.Empty(_log.Errors);
    }

    [Theory]
    [InlineData("SUM({{child_999.col_{1}}})", typeof(KeyNotFoundException), "Target with ID '999' was not found")]
    [InlineData("MEDIAN({{child_{0}.col_{1}}})", typeof(NotSupportedException), "Function 'MEDIAN' is not a supported function")]
    [InlineData("SUM({{child_{0}.col_{2}}})", typeof(NotSupportedException), "Data type 'DataStructure' is not supported")]
    public async Task Invalid_formula_throws_with_its_message_under_the_column_id(string formula, Type exceptionType, string message)
    {
        using var context = _db.Context(_tenant);
        var structure = await DatabaseHelpers.GetDataStructureAsync(context, _seed.Base.Id);
        // {0} is the child target id, {1} the price column and {2} the grand column. The doubled
        // braces stay as literal braces, so with ids 5 and 8, SUM({{child_{0}.col_{1}}}) becomes
        // SUM({child_5.col_8}).
        var calculation = string.Format(formula, _seed.ChildTarget.Id, _seed.Price.Id, _seed.GrandColumn.Id);

        var error = Assert.Throws(exceptionType, () => Validator(context).ValidateCalculation(calculation, "0", DataType.Number, structure, 7));

        // The exception's Data maps the column id to a list of messages. Exactly one must be
        // there, containing the expected text.
        Assert.Contains(message, Assert.Single((List<string>)error.Data[(int?)7]));
    }

    private class ErrorLog : ILogger<Calculator>
    {
        public List<string> Errors { get; } = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only Error and above are kept, with the exception's message appended to the
            // formatted text.
            if (logLevel >= LogLevel.Error)
                Errors.Add(formatter(state, exception) + exception?.Message);
        }
    }

    /// <summary>The base structure that a data set calculation's "base_{id}" reference names, looked up in the database.</summary>
    private class BaseStructures : IConnectDataTableDataStructureHelper
    {
        private readonly BraroLioDbContext _context;

        public BaseStructures(BraroLioDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Gives the id only when that row is a Base structure, and null otherwise.
        /// </summary>
        public int? GetBaseDataStructureId(int id) => _context.DataTableDataStructures
            .Where(x => x.Id == id && x.Type == ConnectDataTableDataStructureType.Base).Select(x => (int?)x.Id).FirstOrDefault();

        /// <summary>
        /// Both usage checks throw NotSupportedException if they are called.
        /// </summary>
        public Task<bool> BaseDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId) => throw new NotSupportedException();

        public Task<bool> MergeDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId) => throw new NotSupportedException();
    }
}
