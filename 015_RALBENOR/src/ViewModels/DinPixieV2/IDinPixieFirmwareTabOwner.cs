/*
 * Single-method contract for an owner that can show the firmware tab.
 */
namespace RALBENOR.ViewModels.DinPixieV2;

public interface IDinPixieFirmwareTabOwner
{
    void ShowFirmwareTab();
}
