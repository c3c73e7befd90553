/*
 * Loads connectors, connector data structures and data-table structures from the database as
 * untracked object graphs, then fills in nested child data structures with further queries, one
 * per level. Connector lookups go through GetColumnsWithChildDataStructures, which recurses
 * through each column's child structure. Data-table lookups go through the list overload of
 * GetDataStructuresAsync, which recurses through Targets, and through GetChildDataStructureAsync,
 * which recurses through columns typed DataStructure. Every query uses AsNoTracking, so the
 * Columns, Targets and ChildDataStructure values assigned here exist only in memory and are not
 * saved by the context. The methods share no state and await each query before starting the next
 * on the same context.
 */
using AutoMapper;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Repositories;
using Finbuckle.MultiTenant.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace BraroLio.Shared
{
    /// <summary>
    /// Stateless static helpers; every method takes the context as a parameter and keeps nothing
    /// between calls.
    /// </summary>
    public static class DatabaseHelpers
    {
        /// <summary>
        /// Filters in memory after loading every connector with its full column tree, so the cost
        /// grows with all connectors, not with matches. Example: connector A has structure S, whose
        /// column 5 has a child structure holding column 12; for columnId 12, column 5 fails the
        /// direct check but its child matches, so A is returned. The result is a deferred Where
        /// over the loaded list and is re-filtered each time it is enumerated.
        /// </summary>
        public static async Task<IEnumerable<Connector>> GetConnectorsWithDataStructuresUsingColumn(BraroLioDbContext context, int columnId)
        {
            return (await GetConnectorsWithDatastructures(context)).Where(con =>
                con.ConnectorDataStructures
                    .SelectMany(cds => cds.DataStructure.Columns)
                    .Any(col => IsColumnUsedOrInChildDataStructure(col, columnId)));
        }

        /// <summary>
        /// Depth-first search: a direct id match first, then the child structure's columns at any
        /// depth. It needs ChildDataStructure.Columns to be loaded, as
        /// GetColumnsWithChildDataStructures does for the connector loaders.
        /// </summary>
        private static bool IsColumnUsedOrInChildDataStructure(Column column, int columnId)
        {
            if (column.Id == columnId)
                return true;
            
            if (column.ChildDataStructure != null && column.ChildDataStructure.Columns.Any(col => IsColumnUsedOrInChildDataStructure(col, columnId)))
                    return true;

            return false;
        }

        /// <summary>
        /// Runs one query for all connectors and their join rows and structures. It then replaces
        /// each structure's Columns with a recursively loaded list, adding at least one query per
        /// structure.
        /// </summary>
        public static async Task<List<Connector>> GetConnectorsWithDatastructures(BraroLioDbContext context)
        {
            var connectors = await context.Connectors
                .AsNoTracking()
                .Include(x => x.ConnectorDataStructures)                
                .ThenInclude(x => x.DataStructure) 
                .ToListAsync();
            
            // The loops await one query at a time because a DbContext must not run more than one
            // operation at once.
            foreach (var connector in connectors)
            {
                foreach (var connectorDataStructure in connector.ConnectorDataStructures)
                {
                    // Join rows whose structure did not load are skipped rather than dereferenced.
                    if (connectorDataStructure.DataStructure != null)
                    {
                        connectorDataStructure.DataStructure.Columns = await GetColumnsWithChildDataStructures(context, connectorDataStructure.DataStructure);
                    }
                }
            }
            
            return connectors;
        }
        
        /// <summary>
        /// Same loading as GetConnectorsWithDatastructures, for one connector; returns null when no
        /// connector has the id.
        /// </summary>
        public static async Task<Connector> GetConnectorByIdWithDataStructures(BraroLioDbContext context, int connectorId)
        {
            var connector = await context.Connectors
                .AsNoTracking()
                .Include(x => x.ConnectorDataStructures)                
                    .ThenInclude(x => x.DataStructure) 
                .FirstOrDefaultAsync(x => x.Id == connectorId);

            if (connector == null)
                return connector;
            
            foreach (var connectorDataStructure in connector.ConnectorDataStructures)
            {
                if (connectorDataStructure.DataStructure != null)
                {
                    connectorDataStructure.DataStructure.Columns = await GetColumnsWithChildDataStructures(context, connectorDataStructure.DataStructure);
                }
            }
            
            return connector;
        }
        
        /// <summary>
        /// Returns null when the id is not found; otherwise the structure's Columns are replaced by
        /// the recursively loaded tree.
        /// </summary>
        public static async Task<ConnectorDataStructure> GetConnectorDataStructureByIdWithDataStructures(BraroLioDbContext context, int connectorDataStructureId)
        {
            var connectorDataStructure = await context.ConnectorDataStructures
                .AsNoTracking()
                .Include(x => x.DataStructure) 
                .FirstOrDefaultAsync(x => x.Id == connectorDataStructureId);

            if (connectorDataStructure == null)
                return connectorDataStructure;
            
            connectorDataStructure.DataStructure.Columns = await GetColumnsWithChildDataStructures(context, connectorDataStructure.DataStructure);
            
            return connectorDataStructure;
        }
        
        /// <summary>
        /// Issues one query per structure, including each column's child structure and its source
        /// and foreign column navigations, then recurses for each column that has a child. Example:
        /// structure 1 has column a with child 2 and column b; structure 2 has column c with child
        /// 3; the result takes three queries, for structures 1, 2 and 3.
        /// </summary>
        private static async Task<List<Column>> GetColumnsWithChildDataStructures(BraroLioDbContext context, DataStructure structure)
        {
            var columns = await context.Columns
                .Where(x => x.DataStructureId == structure.Id)
                .Include(x => x.ChildDataStructure)
                .Include(x => x.ChildDataStructureSourceColumn)
                .Include(x => x.ChildDataStructureForeignColumn)
                .AsNoTracking()
                .ToListAsync();
                
            // Any column with a loaded ChildDataStructure is followed, whatever its Type.
            foreach (var column in columns)
            {
                if (column.ChildDataStructure != null)
                {
                    column.ChildDataStructure.Columns = await GetColumnsWithChildDataStructures(context, column.ChildDataStructure);
                }
            }
            
            return columns;
        }
        
        /// <summary>
        /// Loads by id into a list so that the list overload can fill Targets recursively, then
        /// returns the first element, or null when nothing matched.
        /// </summary>
        public static async Task<ConnectDataTableDataStructure> GetDataStructureAsync(BraroLioDbContext context, int id)
        {
            var dataStructures = await context.Set<ConnectDataTableDataStructure>()
                .Where(x => x.Id == id)
                .AsNoTracking()
                    .Include(x => x.SourceColumn)
                    .Include(x => x.Column)
                    .Include(x => x.DataTable)
                    .Include(x => x.ConnectorDataStructure)                
                    .Include(x => x.ConnectorDataStructure.DataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                        .ThenInclude(x => x.ChildDataStructureSourceColumn)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                        .ThenInclude(x => x.ChildDataStructureForeignColumn)
                    .Include(x => x.SourceDataStructure)
                .ToListAsync();
            
            // The overload fills Targets on the same objects and returns the list it was given.
            dataStructures = await GetDataStructuresAsync(context, dataStructures);

            // Only the structure's own columns of type DataStructure with a child id get their
            // child structure loaded. Other columns keep whatever the query gave them.
            foreach (var column in dataStructures.SelectMany(x => x.ConnectorDataStructure?.DataStructure?.Columns ?? new List<Column>()).Where(a => a.Type == DataType.DataStructure))
            {
                if (column is Column c)
                {
                    if (c.ChildDataStructureId != null)
                    {
                        c.ChildDataStructure = await GetChildDataStructureAsync(context, (int)c.ChildDataStructureId);
                    }
                }
            }
            
            // An empty list means no row had this id.
            return dataStructures.Count > 0 ? dataStructures[0] : null;
        }
        
        /// <summary>
        /// Loads only Base-type structures of the data table, passing the optional entity status
        /// and true to the context's Set overload. The same status is handed down to the target
        /// queries, so the whole tree is loaded through the same Set call.
        /// </summary>
        public static async Task<List<ConnectDataTableDataStructure>> GetDataStructuresAsync(BraroLioDbContext context, int dataTableId, EntityStatus? dataStructureEntityStatus = null)
        {
            var dataStructures = await context.Set<ConnectDataTableDataStructure>(dataStructureEntityStatus, true)
                .Where(x => x.DataTableId == dataTableId && x.Type == ConnectDataTableDataStructureType.Base)
                .AsQueryable()
                .AsNoTracking()
                    .Include(x => x.SourceColumn)
                    .Include(x => x.Column)
                    .Include(x => x.DataEditorRows).ThenInclude(x => x.DataEditorRowValues)
                    .Include(x => x.DataEditorColumns)
                    .Include(x => x.DataTable)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                        .ThenInclude(x => x.ChildDataStructureSourceColumn)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                        .ThenInclude(x => x.ChildDataStructureForeignColumn)
                    .Include(x => x.SourceDataStructure)
            .ToListAsync();
            
            // Builds the Targets tree under each base structure before the child-structure pass
            // below.
            dataStructures = await GetDataStructuresAsync(context, dataStructures, dataStructureEntityStatus);
            
            foreach (var column in dataStructures.SelectMany(x => x.ConnectorDataStructure?.DataStructure?.Columns ?? new List<Column>()).Where(a => a.Type == DataType.DataStructure))
            {
                if (column is Column c)
                {
                    if (c.ChildDataStructureId != null)
                    {
                        c.ChildDataStructure = await GetChildDataStructureAsync(context, (int)c.ChildDataStructureId);
                    }
                }
            }
            
            return dataStructures;
        }

        /// <summary>
        /// For each structure, queries the rows whose SourceDataStructureId equals its id and calls
        /// itself on them. Targets therefore forms a tree that ends at structures no row points to.
        /// Example: 10, 20 with source 10, and 30 with source 20 give 10.Targets = [20], 20.Targets
        /// = [30], 30.Targets = [].
        /// </summary>
        public static async Task<List<ConnectDataTableDataStructure>> GetDataStructuresAsync(BraroLioDbContext context, List<ConnectDataTableDataStructure> dataStructures, EntityStatus? dataStructureEntityStatus = null)
        {
            foreach (var dataStructure in dataStructures)
            {
                // The inner query finishes before the recursive call starts, so only one operation
                // runs on the context at a time.
                dataStructure.Targets = await GetDataStructuresAsync(context, await context.Set<ConnectDataTableDataStructure>(dataStructureEntityStatus, true)
                    .Where(x => x.SourceDataStructureId == dataStructure.Id)
                    .AsQueryable()
                    .AsNoTracking()
                    .Include(x => x.SourceColumn)
                    .Include(x => x.Column)
                    .Include(x => x.DataEditorRows).ThenInclude(x => x.DataEditorRowValues)
                    .Include(x => x.DataEditorColumns)
                    .Include(x => x.DataTable)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                    .ThenInclude(x => x.ChildDataStructureSourceColumn)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure)
                    .Include(x => x.ConnectorDataStructure.DataStructure.Columns)
                    .ThenInclude(x => x.ChildDataStructureForeignColumn)
                    .Include(x => x.SourceDataStructure)
                    .ToListAsync(), dataStructureEntityStatus);
            }
            
            // Runs once per level of the recursion, so the top-level structures in each Targets
            // list get their columns' child structures loaded.
            foreach (var column in dataStructures.SelectMany(x => x.ConnectorDataStructure?.DataStructure?.Columns ?? new List<Column>()).Where(a => a.Type == DataType.DataStructure))
            {
                if (column is Column c)
                {
                    if (c.ChildDataStructureId != null)
                    {
                        c.ChildDataStructure = await GetChildDataStructureAsync(context, (int)c.ChildDataStructureId);
                    }
                }
            }
            
            return dataStructures;
        }

        /// <summary>
        /// Loads one structure with its columns and their source and foreign column navigations,
        /// then recurses into child structures; returns null when the id is not found. Each nested
        /// level costs one more query.
        /// </summary>
        public static async Task<DataStructure> GetChildDataStructureAsync(BraroLioDbContext context, int childDataStructureId)
        {
            var childDataStructure = await context.Set<DataStructure>()
                .Where(x => x.Id == childDataStructureId)
                .AsNoTracking()
                .Include(x => x.Columns)
                    .ThenInclude(x => x.ChildDataStructureSourceColumn)
                .Include(x => x.Columns)
                    .ThenInclude(x => x.ChildDataStructureForeignColumn)
                .FirstOrDefaultAsync();
            
            if (childDataStructure != null)
            {
                // Only columns typed DataStructure are followed; a column of another type keeps
                // its ChildDataStructure unloaded even if it has a ChildDataStructureId.
                foreach (var column in childDataStructure.Columns.Where(x => x.Type == DataType.DataStructure))
                {
                    if (column.ChildDataStructureId != null)
                    {
                        column.ChildDataStructure = await GetChildDataStructureAsync(context, (int)column.ChildDataStructureId);
                    }
                }
            }
            
            return childDataStructure;
        }
    }
}
