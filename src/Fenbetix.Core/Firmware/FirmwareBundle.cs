/*
 * Reads a release's three files from one folder into a bundle, throwing a file-not-found error for
 * the first file that is absent and an invalid-data error for one that is empty.
 */
namespace Fenbetix.Core.Firmware;

/// <summary>The three files a release is made of.</summary>
public sealed record FirmwareBundle(byte[] Image, byte[] FlashBlob, byte[] ParameterMetadata)
{
	public const string ImageFileName = "firmware.bin";
	public const string FlashBlobFileName = "xip.bin";
	public const string ParameterMetadataFileName = "params.meta";

	public static FirmwareBundle LoadFromFolder(string folder)
	{
		byte[] Read(string name)
		{
			var path = Path.Combine(folder, name);
			if (!File.Exists(path))
				throw new FileNotFoundException($"{name}이 폴더에 없습니다. 펌웨어 빌드의 build 폴더를 고르세요.", path);

			var data = File.ReadAllBytes(path);
			if (data.Length == 0)
				throw new InvalidDataException($"{name}이 비어 있습니다.");

			return data;
		}

		// The arguments are evaluated in order, so the image is checked first and a problem with
		// it stops the load before the other files are read.
		return new FirmwareBundle(
			Read(ImageFileName),
			Read(FlashBlobFileName),
			Read(ParameterMetadataFileName));
	}
}
