/*
 * Flat transfer classes for reference tables, each pairing with a master entity of the same name
 * without the Dto suffix and with matching property names and types. They hold no behavior or
 * attributes. Most carry only an id, sometimes with a Name, Code or Value. A few carry ids that
 * tie rows together, such as StoreDto.CompanyId and the chain from ClusterCategoryId to
 * StoreClusterId to StoreId. Since key rules live on the entities, an id of 0 or a repeated id
 * passes through these classes unchecked.
 */
namespace Dtos;

// Master tables that head office owns and the store only reads, as head office sends and receives them.

public class TableUpdateDto
{
    /// <summary>
    /// TableName is the key of the TableUpdate entity, so at most one timestamp is kept per name. A
    /// null LastUpdateTime means no time is recorded for that name.
    /// </summary>
    public string TableName { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class BarcodeTypeDto
{
    public int BarcodeTypeId { get; set; }
}

public class AccountTypeDto
{
    public int AccountTypeId { get; set; }
}

public class CauseGroupDto
{
    public int CauseGroupId { get; set; }
    public string? Name { get; set; }
}

public class CauseDto
{
    public int CauseId { get; set; }
    public string? Name { get; set; }
}

public class CurrencyDto
{
    public int CurrencyId { get; set; }
}

public class CurrenciesRateDto
{
    /// <summary>
    /// The entity keys on the pair CurrencyId plus RefCurrencyId. A rate from currency 1 to 2 and
    /// one from 2 to 1 are therefore separate rows, while two DTOs for 1 to 2 map to the same row.
    /// </summary>
    public int CurrencyId { get; set; }
    public int RefCurrencyId { get; set; }
}

public class LanguageDto
{
    /// <summary>
    /// A string id, unlike most tables here. It stays null on a new instance until set, despite the
    /// non-nullable type.
    /// </summary>
    public string LanguageId { get; set; } = null!;
}

public class CountryDto
{
    public int CountryId { get; set; }
}

/// <summary>
/// Code is the CompanyType entity's key. A null Code, the value on a new instance, cannot serve as
/// that key.
/// </summary>
public class CompanyTypeDto
{
    public string Code { get; set; } = null!;
}

public class BankDto
{
    public int BankId { get; set; }
}

public class CompanyDto
{
    public int CompanyId { get; set; }
}

public class CurrencyDivisionDto
{
    public int CurrencyDivisionId { get; set; }
}

public class DiscountCauseDto
{
    public int DiscountCauseId { get; set; }
    public string? Name { get; set; }
}

public class ReturnProductReasonDto
{
    public int ReturnProductReasonId { get; set; }
    public string? Name { get; set; }
}

public class ProducerTypeDto
{
    public int ProducerTypeId { get; set; }
}

public class ProducerDto
{
    public int ProducerId { get; set; }
}

public class ProducerLineDto
{
    public int ProducerLineId { get; set; }
}

public class VatDto
{
    public int VatId { get; set; }
}

public class CountryVatDto
{
    public int CountryVatId { get; set; }
}

public class SizeClassDto
{
    public int SizeClassId { get; set; }
}

public class SizeDto
{
    public int SizeId { get; set; }
}

public class ProductFamilyDto
{
    public int ProductFamilyId { get; set; }
    public string? Name { get; set; }
}

public class FiscalExpenseTypeDto
{
    public int FiscalExpenseTypeId { get; set; }
}

public class ProductSubfamilyDto
{
    public int ProductSubfamilyId { get; set; }
    public string? Name { get; set; }
}

public class ProductTypeDto
{
    public int ProductTypeId { get; set; }
}

public class SeasonDto
{
    public int SeasonId { get; set; }
    public string? Name { get; set; }
}

public class StoreDto
{
    public int StoreId { get; set; }
    /// <summary>
    /// Matches CompanyDto.CompanyId by name and type. As a non-nullable int, an unset value arrives
    /// as 0 rather than null.
    /// </summary>
    public int CompanyId { get; set; }
}

public class ColorGroupDto
{
    public int ColorGroupId { get; set; }
}

public class ColorDto
{
    public int ColorId { get; set; }
}

public class StyleAttributeDto
{
    /// <summary>
    /// The id is AttributeId, not StyleAttributeId, which is why the entity has to declare its key
    /// explicitly.
    /// </summary>
    public int AttributeId { get; set; }
}

public class ProductContainerTypeDto
{
    public int ProductContainerTypeId { get; set; }
    public string? Name { get; set; }
}

public class PosPaymentTypeDto
{
    public int PosPaymentTypeId { get; set; }
    public string? Name { get; set; }
}

public class PromotionTypeDto
{
    public int PromotionTypeId { get; set; }
    public string? Name { get; set; }
}

public class CityDto
{
    public int CityId { get; set; }
}

public class SecuritySystemUserDto
{
    /// <summary>
    /// Like the other Oid-keyed security classes here, the id is a Guid that holds Guid.Empty until
    /// set.
    /// </summary>
    public Guid Oid { get; set; }
}

public class SaleTargetDto
{
    /// <summary>
    /// The plural SaleTargetsId matches the entity's property. That spelling misses the naming
    /// convention, so the entity declares the key explicitly.
    /// </summary>
    public int SaleTargetsId { get; set; }
}

public class SecuritySystemRoleDto
{
    public Guid Oid { get; set; }
}

public class SecuritySystemUserUsersSecuritySystemRoleRoleDto
{
    public Guid Oid { get; set; }
}

public class LinkageDto
{
    public int LinkageId { get; set; }
}

public class ProductGroupDto
{
    public int ProductGroupId { get; set; }
}

public class MaterialDto
{
    public int MaterialId { get; set; }
    public string? Name { get; set; }
}

public class ThemeDto
{
    public int ThemeId { get; set; }
}

public class EventDto
{
    public int EventId { get; set; }
}

public class SeasonalityDto
{
    public int SeasonalityId { get; set; }
}

public class CompositionDto
{
    public int CompositionId { get; set; }
}

public class OriginCountryDto
{
    public int OriginCountryId { get; set; }
}

public class StoreSetupDto
{
    /// <summary>
    /// A single named setting for one store, tied to it through StoreId. IsSystemSetting is false
    /// unless set.
    /// </summary>
    public int StoreSetupId { get; set; }
    public int StoreId { get; set; }
    public string? ParameterName { get; set; }
    public string? ParameterAttribute { get; set; }
    public bool IsSystemSetting { get; set; }
}

public class CustomsCodeDto
{
    public int CustomsCodeId { get; set; }
}

public class SecuritySystemUserUsersStoreDto
{
    public Guid Oid { get; set; }
}

public class AccountantKeysCategoryDto
{
    public int AccountantKeyCategoryId { get; set; }
}

public class AccountantKeyDto
{
    public int AccountantKeyId { get; set; }
}

public class SecuritySystemPermissionsCategoryDto
{
    public int CategoryId { get; set; }
}

public class SecuritySystemPermissionDto
{
    public Guid Oid { get; set; }
}

public class SecuritySystemRolePermissionDto
{
    public Guid Oid { get; set; }
}

public class MoneyMovementTypeDto
{
    public int MoneyMovementTypeId { get; set; }
}

public class ZoneDto
{
    public int ZoneId { get; set; }
}

public class UnitsOfMeasureDto
{
    public int UnitOfMeasureId { get; set; }
}

public class CustomResourceDto
{
    /// <summary>
    /// A plain Id, a name that EF Core's naming convention also recognizes on the entity side.
    /// </summary>
    public int Id { get; set; }
}

public class AttachmentTypeDto
{
    public int AttachmentTypeId { get; set; }
}

public class ClinicalParameterDto
{
    public int ClinicalParameterId { get; set; }
}

public class CountryVatRuleDto
{
    public int CountryVatRuleId { get; set; }
}

public class PurchaseOrderTypeDto
{
    public int PurchaseOrderTypeId { get; set; }
}

public class OrderTypeDto
{
    public int OrderTypeId { get; set; }
}

public class FidelityRedemptionTypeDto
{
    public int FidelityRedemptionTypeId { get; set; }
    public string? Name { get; set; }
}

public class FidelityRedemptionRuleDto
{
    public int FidelityRedemptionRuleId { get; set; }
}

public class FidelityCardTypeDto
{
    /// <summary>
    /// Unlike the int-keyed fidelity redemption types and rules, this id is a Guid, and it holds
    /// Guid.Empty until set.
    /// </summary>
    public Guid FidelityCardTypeId { get; set; }
    public string? Name { get; set; }
}

public class PurchaseOrderStateDto
{
    public int PurchaseOrderStateId { get; set; }
}

public class PaymentTypeDto
{
    public int PaymentTypeId { get; set; }
    public string? Name { get; set; }
}

public class FeatureDto
{
    public int FeatureId { get; set; }
    public string? Name { get; set; }
}

public class FeatureValueDto
{
    public int FeatureValueId { get; set; }
    public string? Value { get; set; }
}

public class DefaultCauseDto
{
    public int DefaultCauseId { get; set; }
}

public class LabelTypeDto
{
    /// <summary>
    /// IdLabelType puts Id first, so it matches no naming convention and the entity declares the
    /// key explicitly.
    /// </summary>
    public int IdLabelType { get; set; }
}

public class GoodsAppearanceDto
{
    public int GoodAppearanceId { get; set; }
    public string? Name { get; set; }
}

public class ClusterCategoryDto
{
    public int ClusterCategoryId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}

public class StoreClusterDto
{
    /// <summary>
    /// Points a cluster at its ClusterCategoryDto. StoreClusterDetailDto then lists member stores
    /// by StoreClusterId plus StoreId. For example, stores 3 and 5 in cluster 10 give two detail
    /// rows, each with its own StoreClusterDetailId.
    /// </summary>
    public int StoreClusterId { get; set; }
    public int ClusterCategoryId { get; set; }
}

public class StoreClusterDetailDto
{
    public int StoreClusterDetailId { get; set; }
    public int StoreClusterId { get; set; }
    public int StoreId { get; set; }
}

public class ContactClusterDto
{
    public int ContactClusterId { get; set; }
}

public class CarrierDto
{
    public int CarrierId { get; set; }
}

public class ReportDto
{
    public int ReportId { get; set; }
}

public class ReportParameterDto
{
    public int ReportParameterId { get; set; }
}

public class ProductAttributes0Dto
{
    /// <summary>
    /// All ten ProductAttributes classes, 0 through 9, share this shape: an int id whose name
    /// carries the digit, plus a nullable Name. The id says Attribute while the class says
    /// Attributes.
    /// </summary>
    public int ProductAttribute0Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes1Dto
{
    public int ProductAttribute1Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes2Dto
{
    public int ProductAttribute2Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes3Dto
{
    public int ProductAttribute3Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes4Dto
{
    public int ProductAttribute4Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes5Dto
{
    public int ProductAttribute5Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes6Dto
{
    public int ProductAttribute6Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes7Dto
{
    public int ProductAttribute7Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes8Dto
{
    public int ProductAttribute8Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes9Dto
{
    public int ProductAttribute9Id { get; set; }
    public string? Name { get; set; }
}

public class PrescriberDto
{
    public int PrescriberId { get; set; }
}

public class ClinicalStatusDto
{
    public int ClinicalStatusId { get; set; }
    /// <summary>
    /// Besides TableUpdateDto, this is the only class here with a timestamp. On the entity side,
    /// ModifyTime is what satisfies IModifyTime.
    /// </summary>
    public DateTime? ModifyTime { get; set; }
}

public class VoucherGeneratorDto
{
    public int VoucherGeneratorId { get; set; }
    public string? Name { get; set; }
}
