/*
 * Plain data models for a restaurant point of sale: staff and role permissions, halls and tables,
 * menu categories and items, ingredients with units and recipes, and payment types. They hold no
 * logic. Records refer to each other only through integer ids such as HallId, CategoryId, UnitId,
 * IngredientId and MenuItemId. The types are shaped for System.Text.Json. Property initializers
 * supply the value kept when a JSON property is absent, and the classes with an extension-data
 * dictionary carry unknown properties through a read and rewrite unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYLABEX.Models;

public sealed class PosUser
{
    // Model bilmaydigan noma'lum JSON maydonlarini saqlaydi va qayta yozishda yo'qotmaydi.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// PinHash is always serialized. Pin below is left out of written JSON whenever it is null, so
    /// a user with no plain PIN produces no Pin property at all.
    /// </summary>
    public string PinHash { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Pin { get; set; }
    public bool MustChangePin { get; set; }
    public string RoleName { get; set; } = "";
    /// <summary>
    /// New users default to active, and a user read from JSON with no Active property also comes
    /// back active.
    /// </summary>
    public bool Active { get; set; } = true;
    public UserRole Role { get; set; }
}

public sealed class HallDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "Asosiy zal";
    public decimal ServicePercent { get; set; } = 5m;
    public bool Active { get; set; } = true;
}

public sealed class TableDefinition
{
    /// <summary>
    /// This is the same round-trip store as on PosUser: table JSON properties this class does not
    /// declare are kept here and written back.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    public int Id { get; set; }
    public int Number { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to hall id 1, so a table whose JSON has no HallId points at the hall with Id 1.
    /// </summary>
    public int HallId { get; set; } = 1;
    public bool Active { get; set; } = true;
    public string QrToken { get; set; } = "";
}

public sealed class RoleProfile
{
    /// <summary>
    /// Keeps undeclared role properties so that rewriting the profile does not drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    public int Id { get; set; }
    public string Name { get; set; } = "Ofitsiant";
    public bool CanCashier { get; set; }
    /// <summary>
    /// Only this flag and CanKitchen default to true, and every other permission starts false. A
    /// profile whose JSON lacks permission fields therefore grants only ordering and kitchen
    /// access.
    /// </summary>
    public bool CanOrder { get; set; } = true;
    public bool CanKitchen { get; set; } = true;
    public bool CanShift { get; set; }
    public bool CanReports { get; set; }
    public bool CanStock { get; set; }
    public bool CanAdmin { get; set; }
    public bool CanSettings { get; set; }
    public bool CanCancelOrder { get; set; }
    public bool CanMoveTable { get; set; }
    public bool CanReprint { get; set; }
    public bool CanDiscount { get; set; }
    public bool CanEditServicePercent { get; set; }
    public bool CanEditOtherWaiterOrders { get; set; }
    public bool CanDeletePaidOrder { get; set; }
    public bool CanManagePayments { get; set; }
    public bool CanFinance { get; set; }
    public bool CanManageEmployees { get; set; }
    public bool CanManageCatalog { get; set; }
    public bool CanManageInventory { get; set; }
}

public sealed class MenuCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "Kategoriya";
    public int ItemsPerRow { get; set; } = 4;
    public int Priority { get; set; }
    public string ImagePath { get; set; } = "";
    public bool Active { get; set; } = true;
    /// <summary>
    /// This is the category-level printer group; MenuItem has its own PrinterGroup with the same
    /// default.
    /// </summary>
    public string PrinterGroup { get; set; } = "Kitchen";
}

public sealed class IngredientCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "Ingredientlar";
}

public sealed class UnitDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "kg";
    public string Symbol { get; set; } = "kg";
}

public sealed class Ingredient
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int CategoryId { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// Stock is decimal here, so fractional amounts can be held, unlike MenuItem.StockQty, which is
    /// an int.
    /// </summary>
    public decimal StockQty { get; set; }
    public decimal CostPrice { get; set; }
    public string Type { get; set; } = "Ingredient";
    public bool Active { get; set; } = true;
}

public sealed class RecipeLine
{
    public int IngredientId { get; set; }
    public decimal Quantity { get; set; }
    public decimal LossPercent { get; set; }
}

public sealed class RecipeDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int MenuItemId { get; set; }
    public int TargetIngredientId { get; set; }
    public List<RecipeLine> Lines { get; set; } = new();
}

public sealed class PaymentTypeDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "Naqd";
    public string Method { get; set; } = "Naqd";
    public string Account { get; set; } = "Naqd kassa";
    public bool Active { get; set; } = true;
}

public sealed class MenuItem
{
    // Modelda aks ettirilmagan JSON maydonlari shu yerga tushadi va qayta yozishda saqlanadi.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    public int Id { get; set; }
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public string ImageBase64 { get; set; } = "";
    public bool Active { get; set; } = true;
    /// <summary>
    /// New items start with 100 units of stock when their JSON has no StockQty.
    /// </summary>
    public int StockQty { get; set; } = 100;
    public string PrinterGroup { get; set; } = "Kitchen";
    public bool SoldByWeight { get; set; }

    /// <summary>Soliq MXIK kodi (17 raqam). Masalan: 00702001001000000.</summary>
    public string MxikCode { get; set; } = "";

    /// <summary>Razmer (qadoq) kodi.</summary>
    public string PackageCode { get; set; } = "";

    /// <summary>Rus tilidagi nomi (chek ikki tilda chiqarish).</summary>
    public string NameRu { get; set; } = "";
}
