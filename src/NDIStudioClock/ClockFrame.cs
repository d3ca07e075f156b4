using System.Drawing;

namespace NDIStudioClock;

// Immutable description of one frame to render.
public readonly record struct ClockFrame(
   System.DateTime Now,
   ClockLayout Layout,
   bool OnAir,
   // When on, the frame is cleared to transparent instead of Background.
   bool Transparent,
   Color Background,
   // Text colours for the on-air and off-air states.
   Color OnAirColor,
   Color OffAirColor,
   bool TwelveHour,
   bool ShowHands,
   bool Countdown,
   string CountdownText,
   System.TimeSpan CountdownTime,
   Image Logo,
   // Banner text and the two-column layout; defaulted so callers may omit them.
   string InfoText = "",
   bool TwoColumns = false);
