/*
 * Describes a selectable device; ToString returns Name so list controls display it.
 */
namespace Terminus.DAL.Models.LocalModels.Support;

public sealed class DeviceInfoItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = ""; // show in UI list

    public override string ToString() => Name;
}
