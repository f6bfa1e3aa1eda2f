/*
 * EF Core entity classes for catalog tables, with no logic; their attributes alone fix how each
 * table is keyed. A key comes from EF Core's naming convention when the property is Id or the type
 * name plus Id. Otherwise it comes from [Key] when the name differs, or from [PrimaryKey] for a
 * pair. [DatabaseGenerated(None)] makes an int key stored as supplied instead of generated on
 * insert. Promotion and ProductContainer expose child collections, and several types implement
 * ILastUpdateTime or IModifyTime so their timestamp can be read without knowing the type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Entities.Entities;

// Products, prices, promotions, templates, layouts and articles.

public class Layout
{
    public int LayoutId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class StoreLayout
{
    public int StoreLayoutId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class Product
{
    public string ProductId { get; set; } = null!;
    public string? Name { get; set; }
    public int? DistributionStoreClusterId { get; set; }
    public int? CreateCompanyId { get; set; }
    public byte[]? ImageIcon { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class Style
{
    public int StyleId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class StyleBarcode
{
    /// <summary>
    /// Required because Barcode is neither Id nor StyleBarcodeId, so the convention would find no
    /// key. A string key is not generated, so it must be set before saving.
    /// </summary>
    [Key]
    public string Barcode { get; set; } = null!;
    public DateTime? ModifyTime { get; set; }
}

public class ProductFeature
{
    public int ProductFeatureId { get; set; }
}

public class ProductSupplier
{
    public int ProductSupplierId { get; set; }
}

public class PriceList
{
    public int PriceListId { get; set; }
}

public class PriceListsDetail
{
    /// <summary>
    /// The class is PriceListsDetail, so the convention would look for PriceListsDetailId.
    /// PriceListDetailId does not match, hence the explicit key.
    /// </summary>
    [Key]
    public int PriceListDetailId { get; set; }
    public int PriceListId { get; set; }
    public string? ProductId { get; set; }
}

public class B2cpriceList
{
    public int B2cpriceListId { get; set; }
}

public class B2bpriceList
{
    public int B2bpriceListId { get; set; }
}

public class B2bpriceListDetail
{
    public int B2bpriceListDetailId { get; set; }
    public int B2bpriceListId { get; set; }
}

/// <summary>
/// Listing IModifyTime is what makes this ModifyTime reachable through the interface. Product and
/// Style also have a ModifyTime but do not implement it.
/// </summary>
public class ProductImage : IModifyTime
{
    public int ProductImageId { get; set; }
    public string? ProductId { get; set; }
    public byte[]? ProductImageIcon { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class Translation
{
    public int TranslationId { get; set; }
    public string? Category { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
}

public class PromotionDetail
{
    public int PromotionDetailId { get; set; }
    public int PromotionId { get; set; }
}

/// <summary>
/// One row per promotion and store pair, so adding store 7 to promotion 3 twice collides as a
/// duplicate key. Composite keys get no generated values, so both parts come from the data.
/// </summary>
[PrimaryKey(nameof(PromotionId), nameof(StoreId))]
public class PromotionStore
{
    public int PromotionId { get; set; }
    public int StoreId { get; set; }
}

public class Promotion : ILastUpdateTime
{
    /// <summary>
    /// Without None, EF Core treats a lone int key as generated on insert. With it, the PromotionId
    /// given is the one stored, and 0 is stored as 0.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PromotionId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
    /// <summary>
    /// Both collections start empty, never null, on a new Promotion. EF Core ties each child to its
    /// parent through the child's PromotionId, which matches this key's name.
    /// </summary>
    public ICollection<PromotionStore> PromotionStores { get; set; } = new List<PromotionStore>();
    public ICollection<PromotionDetail> PromotionDetails { get; set; } = new List<PromotionDetail>();
}

public class PromotionDetailsExcluded
{
    [Key]
    public int PromotionDetailExcludedId { get; set; }
    public int PromotionId { get; set; }
}

public class TileMenuCategory
{
    public int TileMenuCategoryId { get; set; }
}

public class TileMenuStyle
{
    public int TileMenuStyleId { get; set; }
}

public class ReorderPoint : IModifyTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReorderPointId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class ItemTemplate
{
    public int ItemTemplateId { get; set; }
    public string? Name { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class ItemTemplateDetail
{
    public int ItemTemplateDetailId { get; set; }
    public int ItemTemplateId { get; set; }
}

public class ItemTemplateRowType
{
    [Key]
    public string RowType { get; set; } = null!;
}

public class ProductContainer
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductContainerId { get; set; }
    public DateTime? ModifyTime { get; set; }
    public ICollection<ProductContainerDetail> ProductContainerDetails { get; set; } = new List<ProductContainerDetail>();
}

public class ProductContainerDetail
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductContainerDetailId { get; set; }
    public int ProductContainerId { get; set; }
}

public class Article : ILastUpdateTime
{
    [Key]
    public string ArticleCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class Category : ILastUpdateTime
{
    public int CategoryId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

/// <summary>
/// The key is the ArticleCode and CategoryId pair, and Article2CategoryId is an ordinary column.
/// Two rows sharing the pair collide even if that id differs.
/// </summary>
[PrimaryKey(nameof(ArticleCode), nameof(CategoryId))]
public class Article2Category : ILastUpdateTime
{
    public string ArticleCode { get; set; } = null!;
    public int CategoryId { get; set; }
    public int Article2CategoryId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class Barcode : ILastUpdateTime
{
    /// <summary>
    /// Named Barcode1 because a C# member cannot share its enclosing class's name. [Key] is then
    /// required because Barcode1 fits no naming convention.
    /// </summary>
    [Key]
    public string Barcode1 { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class SpecialOperation : ILastUpdateTime
{
    [Key]
    public string SpecialOperationCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class SpecialOffer : ILastUpdateTime
{
    [Key]
    public string SpecialOfferCode { get; set; } = null!;
    public int SpecialOfferId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

/// <summary>
/// Same layout as Article2Category: the pair is the key, and SpecialOffer2ArticleId is not part of
/// it.
/// </summary>
[PrimaryKey(nameof(ArticleCode), nameof(SpecialOfferCode))]
public class SpecialOffer2Article : ILastUpdateTime
{
    public string ArticleCode { get; set; } = null!;
    public string SpecialOfferCode { get; set; } = null!;
    public int SpecialOffer2ArticleId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class StoreItem
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreItemId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}
