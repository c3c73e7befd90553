// What a caller of the shared library does, through its real classes: a tenant's
// BraroLioDbContext on PostgreSQL stores a connector structure and reads it back, and a few JSON
// records of that structure are filtered, computed, aggregated, renamed and written as JSON.
// Run: cd examples/SharedLibrary && dotnet run (database in BRAROLIO_PG, default brarolio_example).
using System.Data;
using AutoMapper;
using BraroLio.Modules;
using BraroLio.Shared;
using BraroLio.Shared.BusinessHoursNS;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Querying;
using BraroLio.Shared.Wrappers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Npgsql;

var connectionString = Environment.GetEnvironmentVariable("BRAROLIO_PG")
    ?? "Host=127.0.0.1;Port=5432;Username=brarolio;Password=brarolio;Database=brarolio_example";

// The jsonb columns hold plain objects, which Npgsql writes only with dynamic JSON enabled on the
// data source; a bare UseNpgsql(connectionString) fails on the first such write.
await using var dataSource = new NpgsqlDataSourceBuilder(connectionString).EnableDynamicJson().Build();
var options = new DbContextOptionsBuilder<BraroLioDbContext>().UseNpgsql(dataSource).Options;
var mapper = new MapperConfiguration(c => c.AddProfile<MappingProfile>()).CreateMapper();

// No modules here: the modules manager only looks for entity registrars in this assembly.
BraroLioDbContext Context()
{
    var context = new BraroLioDbContext(options, new ServiceCollection().BuildServiceProvider(), mapper, new ModulesManager(typeof(Program)));
    context.SetTenant(new Tenant { Id = "example", Identifier = "example" });
    return context;
}

Column Col(string name, string originalName, DataType type) => new() { Name = name, OriginalName = originalName, Type = type, PrimaryKey = name == "Name" };

var connector = new Connector();
await using (var context = Context())
{
    // A fresh schema on every run.
    context.Database.EnsureDeleted();
    context.Database.EnsureCreated();
    // The records carry no talk_per_call: the Calculator fills it below.
    connector.ConnectorDataStructures.Add(new ConnectorDataStructure { DataStructure = new DataStructure { Name = "agents", Columns =
    {
        Col("Name", "name", DataType.Text), Col("Team", "team", DataType.Text), Col("Calls", "calls", DataType.Number),
        Col("Talk", "talk", DataType.Time), Col("TalkPerCall", "talk_per_call", DataType.Time)
    } } });
    context.Connectors.Add(connector);
    await context.SaveChangesAsync();
}

await using var readContext = Context();
var cds = (await DatabaseHelpers.GetConnectorByIdWithDataStructures(readContext, connector.Id)).ConnectorDataStructures.Single();
var columns = cds.DataStructure.Columns;
string Key(string originalName) => columns.Single(x => x.OriginalName == originalName).Key;
Console.WriteLine($"Structure {cds.DataStructure.Name}: {string.Join(", ", columns.Select(x => $"{x.Key} {x.Name} ({x.Type})"))}");

// The records as a connector receives them, in the structure's default table.
var querier = new Querier(new BusinessHoursOperations());
var connectorHelper = new BaseConnectorHelper(querier);
var jsonHelper = new JsonDataTableHelper(connectorHelper);
var table = connectorHelper.GetDefaultTable(new ConnectorDataStructureDTO { Id = cds.Id, DataStructure = cds.DataStructure });
foreach (var json in new[]
{
    """{"name":"ann","team":"sales","calls":4,"talk":"00:20:00"}""",
    """{"name":"bob","team":"sales","calls":2,"talk":1800}""",
    """{"name":"cid","team":"support","calls":5,"talk":"00:50:00"}""",
    """{"name":"dan","team":"support","calls":0}"""
})
    table.Rows.Add(jsonHelper.FillDataRow(JsonConvert.DeserializeObject<Dictionary<string, object>>(json), columns));

void Print(string title, DataTable data) => Console.WriteLine($"{title}:\n" + string.Join("\n",
    data.Rows.Cast<DataRow>().Select(row => "  " + string.Join(", ", data.Columns.Cast<DataColumn>().Select(x => $"{x.ColumnName}={row[x]}")))));

var filtered = querier.RunQuery($"{{{Key("calls")}}} > 0", table);
Print($"Filtered on {Key("calls")} > 0", filtered);

// The hub's view of the structure: the base of table "Agents" in a data set.
var structure = new ConnectDataTableDataStructure { Id = 1, Name = "agents", Type = ConnectDataTableDataStructureType.Base, ConnectorDataStructure = cds };
var dataTable = new ConnectDataTable { Id = 1, Name = "Agents", DataStructures = { structure } };
structure.DataTable = dataTable;

// Only data set calculations look up base structures, so the calculator needs no structure helper here.
var calculator = new Calculator(NullLogger<Calculator>.Instance, null);
var formula = $"{{{structure.Key}.{Key("talk")}}} / {{{structure.Key}.{Key("calls")}}}";
for (var i = 0; i < filtered.Rows.Count; i++)
    filtered.Rows[i][Key("talk_per_call")] = calculator.CalculateDataTableCalculation(formula, "00:00:00", structure, filtered, DataType.Time, i);
Print($"Computed {Key("talk_per_call")} = {formula}", filtered);

var sectionizer = new Sectionizer(new DataAggregator(querier), dataTable,
[
    new() { Id = "team", ColumnKey = Key("team"), IsSection = true, Index = 0, Type = AggregationColumnType.Function, Function = AggregationFunction.Value },
    new() { Id = "calls", ColumnKey = Key("calls"), Index = 1, Type = AggregationColumnType.Function, Function = AggregationFunction.Sum, DataType = DataType.Number },
    new() { Id = "talkPerCall", ColumnKey = Key("talk_per_call"), Index = 2, Type = AggregationColumnType.Function, Function = AggregationFunction.Average, DataType = DataType.Time },
], new AggregateInterval { Type = AggregateIntervalType.Total });
sectionizer.AddRows(filtered.Rows.Cast<DataRow>());
Console.WriteLine("Per team:");
foreach (var section in sectionizer.GetSections())
    Console.WriteLine($"  {section.Name}: {string.Join(", ", section.Data.Single().Select(x => $"{x.Key}={x.Value.Value}"))}");

// Column keys get the structure key ("base_1.col_1"), then the data set renames them to the names.
filtered.TableName = structure.Key;
DataRenameManager.RenameDataTableWithDataTableDataStructure(filtered, structure);
var renamed = DataRenameManager.RenameDataSet(new DataSet { Tables = { filtered } }, new ConnectDataSet { DataTables = { dataTable } }).Tables[0];
Console.WriteLine($"Renamed: table {renamed.TableName}, columns {string.Join(", ", renamed.Columns.Cast<DataColumn>().Select(x => x.ColumnName))}");

Console.WriteLine("JSON: " + JsonConvert.SerializeObject(renamed, new DataTableJsonConverter(new JObjectWrapper())));
