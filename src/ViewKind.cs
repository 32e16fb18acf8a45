/*
 * Names the three views the app shows: intro, transition and main.
 */
namespace IxnoFen
{
    internal enum ViewKind { Intro, Transition, Main }
}
