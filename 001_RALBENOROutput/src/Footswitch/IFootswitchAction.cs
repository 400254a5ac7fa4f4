using System.Threading.Tasks;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę obsługującą akcję na footswitchu.
/// </summary>
public interface IFootswitchAction
{
    /// <summary>
    /// Wykonuje operację przypisaną do kliknięcia w footswitch.
    /// </summary>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    Task ExecuteActionAsync( System.Threading.CancellationToken cancellationToken );
}
