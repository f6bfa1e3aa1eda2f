/*
 * Plain property bags, with no logic or attributes, that carry catalog rows. Most classes copy,
 * property for property, a same-named entity in Entities.Entities without the Dto suffix. Keys,
 * value generation and composite-key rules exist only on those entities, so nothing here rejects a
 * repeated or missing id. Child rows either ride nested in a parent's list, as product container
 * details do, or stand alone holding the parent's id, as price list and promotion details do.
 */
namespace Dtos;

// Products, prices, promotions, templates, layouts and articles, as head office sends and receives them.

public class LayoutDto
{
    public int LayoutId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class StoreLayoutDto
{
    public int StoreLayoutId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class ProductDto
{
    /// <summary>
    /// The null! initializer only silences the compiler's nullable warning. A new ProductDto holds
    /// null here until something assigns it, despite the non-nullable type, and the other null!
    /// strings below behave the same.
    /// </summary>
    public string ProductId { get; set; } = null!;
    public string? Name { get; set; }
    public int? DistributionStoreClusterId { get; set; }
    public int? CreateCompanyId { get; set; }
    public byte[]? ImageIcon { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class StyleDto
{
    public int StyleId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class StyleBarcodeDto
{
    public string Barcode { get; set; } = null!;
    public DateTime? ModifyTime { get; set; }
}

public class ProductFeatureDto
{
    public int ProductFeatureId { get; set; }
}

public class ProductSupplierDto
{
    public int ProductSupplierId { get; set; }
}

public class PriceListDto
{
    public int PriceListId { get; set; }
}

public class PriceListsDetailDto
{
    public int PriceListDetailId { get; set; }
    public int PriceListId { get; set; }
    public string? ProductId { get; set; }
}

public class B2cpriceListDto
{
    public int B2cpriceListId { get; set; }
}

public class B2bpriceListDto
{
    public int B2bpriceListId { get; set; }
}

public class B2bpriceListDetailDto
{
    public int B2bpriceListDetailId { get; set; }
    public int B2bpriceListId { get; set; }
}

public class ProductImageDto
{
    public int ProductImageId { get; set; }
    public string? ProductId { get; set; }
    public byte[]? ProductImageIcon { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class TranslationDto
{
    public int TranslationId { get; set; }
    public string? Category { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
}

public class PromotionDetailDto
{
    public int PromotionDetailId { get; set; }
    public int PromotionId { get; set; }
}

public class PromotionStoreDto
{
    /// <summary>
    /// The PromotionStore entity keys on this pair, so two DTOs with promotion 3 and store 7 map to
    /// the same row.
    /// </summary>
    public int PromotionId { get; set; }
    public int StoreId { get; set; }
}

/// <summary>
/// Unlike the Promotion entity, this class has no store or detail collections. Those are tied to it
/// only through the PromotionId on PromotionStoreDto and PromotionDetailDto.
/// </summary>
public class PromotionDto
{
    public int PromotionId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class PromotionDetailsExcludedDto
{
    public int PromotionDetailExcludedId { get; set; }
    public int PromotionId { get; set; }
}

public class TileMenuCategoryDto
{
    public int TileMenuCategoryId { get; set; }
}

public class TileMenuStyleDto
{
    public int TileMenuStyleId { get; set; }
}

public class ReorderPointDto
{
    public int ReorderPointId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class ItemTemplateDto
{
    public int ItemTemplateId { get; set; }
    public string? Name { get; set; }
    public DateTime? ModifyTime { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add or iterate without a null check. The
    /// ItemTemplate entity has no matching collection, so each detail is tied back only by its
    /// ItemTemplateId.
    /// </summary>
    public List<ItemTemplateDetailDto> ItemTemplateDetails { get; set; } = new();
}

public class ItemTemplateDetailDto
{
    public int ItemTemplateDetailId { get; set; }
    public int ItemTemplateId { get; set; }
}

public class ItemTemplateRowTypeDto
{
    public string RowType { get; set; } = null!;
}

public class ProductContainerDto
{
    public int ProductContainerId { get; set; }
    public DateTime? ModifyTime { get; set; }
    /// <summary>
    /// Empty rather than null on a new instance, mirroring the entity's own collection.
    /// </summary>
    public List<ProductContainerDetailDto> ProductContainerDetails { get; set; } = new();
}

public class ProductContainerDetailDto
{
    public int ProductContainerDetailId { get; set; }
    public int ProductContainerId { get; set; }
}

public class ArticleDto
{
    public string ArticleCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class CategoryDto
{
    public int CategoryId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class Article2CategoryDto
{
    public string ArticleCode { get; set; } = null!;
    public int CategoryId { get; set; }
    /// <summary>
    /// On the entity side the key is ArticleCode plus CategoryId, and this id sits outside it. Two
    /// rows with the same pair still collide even if their Article2CategoryId values differ.
    /// </summary>
    public int Article2CategoryId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class BarcodeDto
{
    /// <summary>
    /// The entity needs the name Barcode1 because a C# member cannot share its class's name. The
    /// DTO keeps that spelling so the two line up.
    /// </summary>
    public string Barcode1 { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class SpecialOperationDto
{
    public string SpecialOperationCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class SpecialOfferDto
{
    public string SpecialOfferCode { get; set; } = null!;
    public int SpecialOfferId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class SpecialOffer2ArticleDto
{
    public string ArticleCode { get; set; } = null!;
    public string SpecialOfferCode { get; set; } = null!;
    /// <summary>
    /// As with Article2CategoryDto, the entity key is ArticleCode plus SpecialOfferCode, and this
    /// id is an extra value outside it.
    /// </summary>
    public int SpecialOffer2ArticleId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}
