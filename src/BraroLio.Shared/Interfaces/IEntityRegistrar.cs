/*
 * Registers entities on an Entity Framework Core ModelBuilder during model setup.
 */
using Microsoft.EntityFrameworkCore;

namespace BraroLio.Shared.Interfaces;

public interface IEntityRegistrar
{
    void RegisterEntities(ModelBuilder modelBuilder);
}
