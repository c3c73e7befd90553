/*
 * Exposes the license's feature names as a list of strings.
 */
using System.Collections.Generic;

namespace BraroLio.Shared.Interfaces;

public interface ILicenseFeaturesManager
{
    List<string> Features { get; }
}
