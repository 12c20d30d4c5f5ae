namespace Ixvidor.Updater.Package.Internal;

using System.Text.Json;
using System.Text.Json.Serialization;

// Source-generated JSON serialization for the assembly's metadata, apply-plan,
// and release documents.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(PackageMetadataDocument))]
[JsonSerializable(typeof(PackageApplyPlan))]
[JsonSerializable(typeof(PackageReleaseDocument))]
[JsonSerializable(typeof(PackageGiteeReleaseDocument))]
[JsonSerializable(typeof(PackageGiteeAttachFileDocument[]))]
internal sealed partial class PackageJsonContext : JsonSerializerContext;
