/*
 * Lists effect kinds, from none through render, clock, ticker and visibility changes.
 */
namespace SelreNia.Services;

public enum ControlEffect
{
    None,
    Render,
    RenderFull,
    RenderImage,
    ClockStart,
    ClockStop,
    ClockPause,
    TickerContent,
    ModuleVisibility
}
