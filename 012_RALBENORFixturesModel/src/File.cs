/*
 * Named binary record whose contents sit in a byte array.
 */
namespace RALBENOR.Fixtures.Model;

public class File
{
    public int FileId { get; set; }
    public string Name { get; set; }

    public byte[] Data { get; set; }
}
