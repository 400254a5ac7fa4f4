namespace RALBENOR.Utils.RecycleBin;

/// <summary>The one thread that all recycle-bin calls of the program are made on, in order.</summary>
public interface IRecycleBinWorker
{
    Task<T> Run<T>(Func<T> operation);
}
