namespace Fenbetix.Abstractions.Parameters;

/// <summary>Receives byte-level progress of a parameter transfer.</summary>
public interface IParameterTransferProgress
{
    /// <summary>Reports how many bytes have been received out of the total.</summary>
    /// <param name="received">Bytes received so far.</param>
    /// <param name="total">Total bytes expected.</param>
    public void ReportBytes(int received, int total);
}
