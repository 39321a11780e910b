/*
 * Data for one send target: contact id, name, and the mobile both as entered and normalised.
 */
namespace RenriRia.Core.Models;

public sealed class Recipient
{
    public string ContactId { get; init; } = "";

    public string Name { get; init; } = "";
    public string MobileRaw { get; init; } = "";
    public string Mobile { get; init; } = "";   // normalised +61
}
