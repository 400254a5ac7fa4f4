/*
 * Mode shape holding only a name and the channel text.
 */
namespace RALBENOR.Fixtures.Model.Dto;

public class ModeDto
{
    public string Name { get; set; }

    public string Channels { get; set; }
}
