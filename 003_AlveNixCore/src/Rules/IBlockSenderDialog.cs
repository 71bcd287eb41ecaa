/*
 * Shows the block-sender UI for a given BlockSenderViewModel and can be awaited.
 */
using System.Threading.Tasks;

namespace AlveNix.Core.Rules
{
    public interface IBlockSenderDialog
    {
        Task ShowBlockSenderAsync(BlockSenderViewModel viewModel);
    }
}
