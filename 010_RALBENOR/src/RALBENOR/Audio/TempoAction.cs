/*
 * Three tempo decisions: hold, reinforce or switch.
 */
namespace RALBENOR.Audio;

public enum TempoAction
{
    Hold,
    Reinforce,
    Switch,
}
