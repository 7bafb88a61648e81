namespace PrivoRa.Client.World;

/// <summary>The buttons of the drop-filter window's filter management rows.</summary>
internal enum DropFilterWindowAction
{
    New, Rename, Duplicate, Delete, Create, SaveRename, CancelNameEdit, ConfirmDelete, CancelDelete
}

/// <summary>Item type groups of the drop-filter list; Other is every type no other group holds.</summary>
internal enum DropFilterItemGroup
{
    All, Weapons, Armour, Necklaces, Bracelets, Rings, Belts, Boots, Trinkets, Consumables, BooksAndScrolls,
    Materials, Other
}

/// <summary>The two kinds of item filter the window manages: drop filters and quick-sell filters.</summary>
internal enum ItemFilterKind { Drop, QuickSell }
