namespace Fenbetix.Core.FpgaFc;

/// <summary>펌웨어와 맞지 않는 프레임이 왔을 때.</summary>
public sealed class FpgaFcProtocolException : Exception
{
    public FpgaFcProtocolException(string message) : base(message)
    {
    }
}
