/*
 * Holds the currently selected email account, which stays null until a caller assigns one.
 */
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

public class AppSession
{
    public EmailAccount? CurrentAccount { get; set; }
}
