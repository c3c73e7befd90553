/*
 * Extends Finbuckle's multi-tenant tenant info with an extra Parent string.
 */
namespace BraroLio.Shared.Interfaces;
public interface ITenant : Finbuckle.MultiTenant.Abstractions.ITenantInfo
{
    public string Parent { get; set; }
}
