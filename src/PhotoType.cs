/*
 * Enumerates photo kinds with fixed numeric values from zero to four.
 */
namespace AldeFen
{
  public enum PhotoType
  {
    Normal = 0,
    Average = 1,
    AverageManaged = 2,
    AverageManaged2 = 3,
    HighlightShadowsAuto = 4
  }
}
