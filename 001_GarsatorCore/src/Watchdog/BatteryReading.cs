/*
 * Holds a battery charge level and whether the charger is plugged in.
 */
namespace Garsator.Core.Watchdog;

public readonly record struct BatteryReading(int Level, bool Plugged);
