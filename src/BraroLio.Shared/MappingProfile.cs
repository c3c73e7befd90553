/*
 * Registers an AutoMapper map from DataStructureDTO to the DataStructure database model.
 */
using AutoMapper;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;

namespace BraroLio.Shared;

public class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<DataStructureDTO, DataStructure>();
    }
}
