/*
 * Gives a DIN Pixie the managed-device, standalone-show and parameter contracts, generic over its
 * read and write structs, and adds output routing: section, output and start universe.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Output.ProManaged.DinPixie;

public interface IGenericDinPixie<TParamsGet, TParamsSet>
  : IProManagedDevice, IStandaloneShowDevice, IDeviceParametersProvider<TParamsGet, TParamsSet>
  where TParamsGet : struct
  where TParamsSet : struct
{
  PixieDriverOutputSections OutputSection { get; set; }
  PixieDriverOutputs Output { get; set; }
  ushort StartUniverseId { get; set; }
  bool IsRgb(PixelOrderingType pixelOrderingType);
}
