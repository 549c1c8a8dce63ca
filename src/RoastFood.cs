/*
 * Enumerates three food kinds with fixed numeric values 0, 1 and 2.
 */
namespace TalriDor;

internal enum RoastFood
{
    Plate = 0,
    Dumpling = 1,
    Cabbage = 2
}
