using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Helpers
{
    public class ImportHelpers
    {
        private readonly BraroLioDbContext _context;

        public ImportHelpers(BraroLioDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the id of the first data structure with this name, or -1 if there is none.
        /// </summary>
        public int GetDataStructureIdInDb(string name)
        {
            var dataStructure = _context.Set<DataStructure>().FirstOrDefault(x => x.Name == name);

            return dataStructure?.Id ?? -1;
        }
    }
}
