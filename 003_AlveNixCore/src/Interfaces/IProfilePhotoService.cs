/*
 * Asynchronously yields profile-photo bytes, or null when none are produced.
 */
namespace AlveNix.Core.Interfaces
{
    public interface IProfilePhotoService
    {
        Task<byte[]?> PickAndCropAsync();
    }
}
