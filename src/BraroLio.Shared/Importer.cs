/*
 * Adds imported data structures and their columns to the database, matching existing ones by name.
 * For each DTO, a missing structure is first inserted without columns and its id looked up again
 * by name; an existing structure's id is read directly. Columns are then added one at a time, but
 * only those whose name is not already present in that structure. Nothing already stored is
 * updated or removed.
 */
using AutoMapper;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace BraroLio.Shared;

public class Importer
{
    private readonly BraroLioDbContext _context;
    private readonly IMapper _mapper;
    private readonly ImportHelpers _importHelpers;

    public Importer(BraroLioDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
        _importHelpers = new ImportHelpers(_context);
    }

    public void ImportDataStructures(List<DataStructureDTO> dataStructureDTOs)
    {
        foreach (var dataStructureDTO in dataStructureDTOs)
        {
            int dataStructureId;
            if (!DataStructureNameExists(dataStructureDTO.Name))
            {
                // The imported id is cleared before the insert, and the stored row's id is found
                // by name afterwards.
                dataStructureDTO.Id = 0;
                
                var dataStructure = _mapper.Map<DataStructure>(dataStructureDTO);
                // Columns are emptied so the structure is saved alone; AddColumns then adds each
                // column only after checking its name.
                dataStructure.Columns = new List<Column>();
                _context.Set<DataStructure>().Add(dataStructure);
                _context.SaveChanges();
                
                dataStructureId = _importHelpers.GetDataStructureIdInDb(dataStructureDTO.Name);
            }
            else
            {
                dataStructureId = _context.Set<DataStructure>().Where(x => x.Name == dataStructureDTO.Name).FirstOrDefault().Id;
            }

            // When the lookup gives -1, no columns are added for that structure.
            if (dataStructureId != -1)
            {
                AddColumns(dataStructureDTO, dataStructureId);
            }
        }
        _context.SaveChanges();
    }

    private void AddColumns(DataStructureDTO dataStructureDTO, int dataStructureId)
    {
        foreach (var column in dataStructureDTO.Columns)
        {
            // Columns are matched by name within this one structure, and one already there is left
            // unchanged.
            if (!ColumnExists(dataStructureId, column.Name, out _))
            {
                column.Id = 0;
                // The DTO's own column objects are changed and inserted, so the caller's DTOs show
                // the new ids and links afterwards.
                column.DataStructureId = dataStructureId;
                column.SystemColumn = false;
                
                _context.Set<Column>().Add(column);
                _context.SaveChanges();
            }
        }
    }
    
    private bool DataStructureNameExists(string name)
    {
        return _context.Set<DataStructure>().Any(e =>
            e.Name == name);
    }
    
    private bool ColumnExists(int dataStructureId, string name, out Column existingColumn)
    {
        existingColumn = _context.Set<Column>().FirstOrDefault(e =>
            e.DataStructureId == dataStructureId && e.Name == name);
        return existingColumn != null;
    }
}
