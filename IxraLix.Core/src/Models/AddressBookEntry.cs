namespace IxraLix.Core.Models;

public class AddressBookEntry
{
    public string DeviceId { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Notes { get; set; } = "";
    public string LastConnected { get; set; } = "";
    public bool IsFavorite { get; set; }

    public AddressBookEntry Clone() => (AddressBookEntry)MemberwiseClone();
}
