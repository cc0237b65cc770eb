// Stand-in for the game's API (Vintage Story is not available here): item stacks, slots and inventories.
namespace Vintagestory.API.Common;

public class ItemStack
{
    public CollectibleObject Collectible;

    public ItemStack(CollectibleObject collectible, int stackSize = 1)
    {
        Collectible = collectible;
    }
}

public class ItemSlot
{
    public ItemStack? Itemstack;
}

/// <summary>A slot for a skill, not an item.</summary>
public class ItemSlotSkill : ItemSlot { }

public interface IInventory
{
    int Count { get; }
    ItemSlot this[int slotId] { get; }
}

public class InventoryGeneric : IInventory
{
    readonly ItemSlot[] slots;

    public InventoryGeneric(int quantitySlots, string className)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot();
    }

    public int Count => slots.Length;
    public ItemSlot this[int slotId] => slots[slotId];
}

public interface IPlayerInventoryManager
{
    /// <summary>The player's inventory of the class (e.g. GlobalConstants.characterInvClassName), null when it has none.</summary>
    IInventory? GetOwnInventory(string className);
}

public class PlayerInventoryManager : IPlayerInventoryManager
{
    public readonly Dictionary<string, IInventory> Inventories = new();

    public IInventory? GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);
}
