/*
 * Supplies a sequence of emoji strings through one parameterless method.
 */
namespace AlveNix.Core.Interfaces
{
    public interface IEmojiService
    {
        IEnumerable<string> GetCommonEmojis();
    }
}
