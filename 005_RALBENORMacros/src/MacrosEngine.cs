/*
 * Runs user macro scripts through an embedded IronPython engine that shares one scope across all
 * runs. The constructor registers C# delegates in that scope as Python-callable functions that
 * look up faders by DMX address and read or change their value, selection and sound settings.
 * These functions read the fader list each time they are called, so SetFaders must supply a list
 * before any script calls them. Execute runs each script in the same scope.
 */
using RALBENOR.ViewModels.Show;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Serilog;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Macros;

public class MacrosEngine
{
    private readonly ScriptEngine _engine;
    /// <summary>
    /// Declared dynamic so that delegates can be assigned to it as named attributes. Variables a
    /// script defines stay in the scope for later Execute calls.
    /// </summary>
    private readonly dynamic _scope;
    private List<IFaderViewModel> _faders;
    private readonly double _masterTempo;

    /// <summary>
    /// Only the reference is stored. The delegates read _faders when called, so scripts see
    /// whatever list was set last.
    /// </summary>
    public void SetFaders(List<IFaderViewModel> faders)
    {
        _faders = faders;
    }

    public MacrosEngine()
    {
        _engine = Python.CreateEngine();
        _scope = _engine.CreateScope();
        _scope.SetChVal = new Func<int, int, bool>((ch, val) =>
        {
            // When several faders share an address, only the first one in list order is used. An
            // unknown address returns false and changes nothing.
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                f.SetFaderValueByUserAction(val);
                return true;
            }
            return false;
        });
        _scope.GetAllSelCh = new Func<bool, List<int>>(flag =>
        {
            // A true flag returns every address; false returns only the selected ones.
            if (!flag)
                return _faders.Where(x => x.IsSelected).Select(x => x.DmxAddress).ToList();
            return _faders.Select(x => x.DmxAddress).ToList();
        });
        _scope.RgbColour = new Func<int, int, int, bool>((r, g, b) =>
        {
            // With an empty list this returns false before any selection is cleared.
            if (!_faders.Any()) return false;
            _faders.ForEach((f) => f.IsSelected = false);
            // The names are compared after lowercasing, so "Red" and "RED" both match. Every
            // matching fader gets the value and becomes selected.
            _faders.Where(x => x.MappingName.ToLower() == "red").ForEach((x) => { x.SetFaderValueByUserAction(r); x.IsSelected = true; });
            _faders.Where(x => x.MappingName.ToLower() == "green").ForEach((x) => { x.SetFaderValueByUserAction(g); x.IsSelected = true; });
            _faders.Where(x => x.MappingName.ToLower() == "blue").ForEach((x) => { x.SetFaderValueByUserAction(b); x.IsSelected = true; });
            return true;
        });
        _scope.GetChName = new Func<int, string>((ch) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                return f.MappingName;
            }
            // An unknown address gives an empty string, not null.
            return string.Empty;
        });
        _scope.SelectCh = new Func<int, bool, bool>((ch, val) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                f.IsSelected = val;
                return true;
            }
            return false;
        });
        _scope.Message = new Func<string, bool>((message) =>
        {
            Log.Information("Macros Message: {Message}", message);
            return true;
        });
        _scope.GetNumSelCh = new Func<int>(() => _faders.Count(x => x.IsSelected));
        _scope.GetSelCh = new Func<int, int>((i) =>
        {
            // Indexes into the selected faders in list order. For example, with two selected
            // faders, i = 2 or i = -1 returns -1.
            return _faders.Where(x => x.IsSelected).ToList().ElementAtOrDefault(i)?.DmxAddress ?? -1;
        });
        _scope.SetStLevel = new Func<int, int, bool>((ch, level) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                f.SoundLevel = level;
                return true;
            }
            return false;
        });
        _scope.SetStBand = new Func<int, int, bool>((ch, band) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                f.BandIndex = band;
                return true;
            }
            return false;
        });
        _scope.SetStAttack = new Func<int, double, bool>((ch, attack) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                // Convert.ToInt32 rounds to even, so 2.5 becomes 2 and 3.5 becomes 4.
                f.SoundAttack = Convert.ToInt32(attack);
                return true;
            }
            return false;
        });
        _scope.SetStRelease = new Func<int, double, bool>((ch, release) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                f.SoundRelease = Convert.ToInt32(release);
                return true;
            }
            return false;
        });
        _scope.GetChVal = new Func<int, int>((ch) =>
        {
            var f = _faders.FirstOrDefault(x => x.DmxAddress == ch);
            if (f is not null)
            {
                // The cast drops any fraction. -1 means no fader has this address.
                return (int)f.DisplayValue;
            }
            return -1;
        });
    }

    public void Execute(string script)
    {
        Log.Debug("Trying execute:");
        Log.Debug(script ?? "");
        Log.Debug("=>");
        try
        {
            // Exceptions from the script or from the registered delegates are only logged, so
            // callers get no sign of failure.
            _engine.Execute(script, _scope);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to execute Macros: {script} \nwith exception {e}");
        }
    }
}
