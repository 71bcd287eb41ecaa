/*
 * Exposes only a fixed title string; the constructor does nothing.
 */
namespace SyvaNix.ViewModels
{
    public class ContactsViewModelWPF
    {
        public string Title { get; } = "Contacts View";

        public ContactsViewModelWPF()
        {
        }
    }
}
