/*
 * Declares five clock layouts with explicit values zero through four.
 */
namespace NDIStudioClock;

public enum ClockLayout { AnalogueAndDigital = 0, Analogue = 1, Digital = 2, DigitalWithFractions = 3, Countdown = 4 }
