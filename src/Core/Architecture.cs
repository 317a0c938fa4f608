/*
 * Holds one fixed identifying string, Tag, for use across the assembly.
 */
namespace WaterAndTarPools.Core {
	internal static class Architecture {
		internal static readonly string Tag = "WaterAndTarPools-KYDL-SPEC-V1";
	}
}
