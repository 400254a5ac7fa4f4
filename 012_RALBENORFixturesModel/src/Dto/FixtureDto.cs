/*
 * Flattened fixture shape with manufacture and model as plain strings, plus its modes.
 */
namespace RALBENOR.Fixtures.Model.Dto;

public class FixtureDto
{
    public int FixtureId { get; set; }
    public string Manufacture { get; set; }
    public string Model { get; set; }

    public List<ModeDto> Modes { get; set; }
}
