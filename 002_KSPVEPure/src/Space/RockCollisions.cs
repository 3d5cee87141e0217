/*
 * Three rock collision modes: Off, AsDrawn or Realistic.
 */
namespace KSPVE.Pure.Space
{
    public enum RockCollisions { Off, AsDrawn, Realistic }
}
