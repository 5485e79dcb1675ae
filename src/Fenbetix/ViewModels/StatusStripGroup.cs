/*
 * Four groups valued zero to three; Attitude is the default value.
 */
namespace Fenbetix.ViewModels;

public enum StatusStripGroup
{
    Attitude,
    Basics,
    RcInput,
    ServoOutput
}
