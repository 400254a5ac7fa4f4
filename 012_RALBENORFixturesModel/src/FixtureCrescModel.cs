/*
 * Flat record pairing a fixture id with one mode, where every value, channel count included, is
 * text.
 */
namespace RALBENOR.Fixtures.Model;

public class FixtureCrescModel
{
    public string fxid { get; set; }
    public string modeid { get; set; }
    public string model { get; set; }
    public string modename { get; set; }
    public string channelcount { get; set; }
    public string modenotes { get; set; }
}
