/*
 * Declares four Navigation values, numbered 0 to 3 in declaration order.
 */
namespace Garsator.Core.Bridge;

public enum Navigation
{
    InWindow,
    InWindowWithoutBridge,
    External,
    Block,
}
