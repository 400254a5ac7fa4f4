using System.Collections.Generic;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

/// <summary>
/// Provides the methods to convert a fader value between different representations (DMX, percentage, min/max)
/// </summary>
public interface IFaderValueConverter
{
    /// <summary>
    /// calculate the value by percent based on min and max values
    /// </summary>
    /// <param name="percentValue"></param>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    double ConvertToValue(double percentValue, double minValue, double maxValue);
    /// <summary>
    /// calculate the value by percent based on fader's min and max values
    /// </summary>
    /// <param name="percentValue"></param>
    /// <param name="fader"></param>
    /// <returns></returns>
    double ConvertToValue(double percentValue, IFaderViewModel fader);
    /// <summary>
    /// calculate the value by percent based on handler's min and max values
    /// </summary>
    /// <param name="percentValue"></param>
    /// <param name="handler"></param>
    /// <returns></returns>
    double ConvertToValue(double percentValue, IFaderUserValueHandler handler);
    /// <summary>
    /// Convert fader value to percent
    /// </summary>
    /// <param name="fader"></param>
    /// <returns></returns>
    double ConvertUserValueToPercent(IFaderViewModel fader);
    /// <summary>
    /// Convert handler value to percent
    /// </summary>
    /// <param name="handler"></param>
    /// <returns></returns>
    double ConvertValueToPercent(IFaderUserValueHandler handler);
    /// <summary>
    /// Convert fader value to percent
    /// </summary>
    /// <param name="fader"></param>
    /// <param name="faderValue"></param>
    /// <returns></returns>
    double ConvertToPercent(IFaderViewModel fader, double faderValue);
    /// <summary>
    /// Convert handler value to percent
    /// </summary>
    /// <param name="handler"></param>
    /// <param name="handlerValue"></param>
    /// <returns></returns>
    double ConvertToPercent(IFaderUserValueHandler handler, double handlerValue);
    /// <summary>
    /// convert user or dmx value to percent value based on min and max values
    /// </summary>
    /// <param name="faderValue"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    double ConvertToPercent(double faderValue, double min, double max);
    /// <summary>
    /// Returns the minimum and maximum value as percentage
    /// </summary>
    /// <param name="faders"></param>
    /// <returns></returns>
    (double min, double max) GetLimitsInPercent(IReadOnlyList<IFaderViewModel> faders);
    /// <summary>
    /// Returns the minimum and maximum value as percentage
    /// </summary>
    /// <param name="handlers"></param>
    /// <returns></returns>
    (double min, double max) GetLimitsInPercent(IReadOnlyList<IFaderUserValueHandler> handlers);
}
