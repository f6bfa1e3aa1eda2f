/*
 * Transfer shapes for store-side transactions, mostly flat records keyed by an int id with
 * optional nullable links and timestamps. Several nest their children in lists that start empty,
 * so one object can carry a whole document. A receipt holds its discounts, payments and movements,
 * each movement holds its serial-number and discount rows, and a purchase order holds products
 * that hold styles. Child classes also repeat the parent's id, such as MovementSnDto.MovementId,
 * so a child still names its parent outside the nested list.
 */
namespace Dtos;

// Store transactions, documents, orders and contacts, as head office sends and receives them.

public class UploadResultDto
{
    /// <summary>
    /// A non-nullable DateTime, so an instance that never assigns it holds DateTime.MinValue, not
    /// null.
    /// </summary>
    public DateTime LastUpdate { get; set; }
}

public class AlternativeAddressDto
{
    public int AlternativeAddressId { get; set; }
    public int? ContactId { get; set; }
}

public class TimeDto
{
    public int TimeId { get; set; }
}

public class ProgressiveDto
{
    public int ProgressiveId { get; set; }
}

public class OrderDto
{
    public int OrderId { get; set; }
    public DateTime? ModifyTime { get; set; }
    public List<OrderDetailDto> OrderDetails { get; set; } = new();
    public List<OrderActionDto> OrderActions { get; set; } = new();
}

public class OrderDetailDto
{
    public int OrderDetailId { get; set; }
}

public class OrderActionDto
{
    public int OrderActionId { get; set; }
}

public class OrderDetailGlassDto
{
    public int OrderDetailGlassId { get; set; }
}

public class OrderDetailDiscountDto
{
    public int OrderDetailDiscountId { get; set; }
}

public class MovementDto
{
    public int MovementId { get; set; }
    public int? StoreId { get; set; }
    public int? ReceiptId { get; set; }
    public int? RelatedClientId { get; set; }
    public int? DeliveryDocumentDetailsId { get; set; }
    public int? EntranceGoodsDeliveryDetailId { get; set; }
    public int? EntranceGoodsOrderDetailId { get; set; }
    public int? Inventory { get; set; }
    /// <summary>
    /// False on a new instance unless set.
    /// </summary>
    public bool ToExport { get; set; }
    public int? OldKey { get; set; }
    /// <summary>
    /// ModifyTime, LastUpdateTime and TransferredTime are three independent nullable values, each
    /// null until set. Nothing here derives one from another.
    /// </summary>
    public DateTime? ModifyTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
    public DateTime? TransferredTime { get; set; }
    public List<MovementSnDto> MovementSns { get; set; } = new();
    public List<MovementDiscountDto> MovementDiscounts { get; set; } = new();
}

public class MovementSnDto
{
    public int MovementSnId { get; set; }
    public int MovementId { get; set; }
}

public class MovementDiscountDto
{
    public int MovementDiscountId { get; set; }
    public int MovementId { get; set; }
}

public class ReceiptDto
{
    public int ReceiptId { get; set; }
    public int? StoreId { get; set; }
    public int? ContactId { get; set; }
    public DateTime? TransferredTime { get; set; }
    public List<ReceiptDiscountDto> ReceiptDiscounts { get; set; } = new();
    public List<ReceiptPaymentDto> ReceiptPayments { get; set; } = new();
    /// <summary>
    /// These are full MovementDto objects, so a serialized receipt also carries each movement's
    /// MovementSns and MovementDiscounts, three levels deep.
    /// </summary>
    public List<MovementDto> Movements { get; set; } = new();
}

public class ReceiptPaymentDto
{
    public int ReceiptPaymentId { get; set; }
    public int ReceiptId { get; set; }
}

public class ReceiptDiscountDto
{
    public int ReceiptDiscountId { get; set; }
    public int ReceiptId { get; set; }
}

public class ContactDto
{
    public string ContactCode { get; set; } = null!;
    /// <summary>
    /// A contact has both a string ContactCode and this int. AlternativeAddressDto and ReceiptDto
    /// refer to a contact by the int, as a nullable ContactId.
    /// </summary>
    public int ContactId { get; set; }
    public DateTime? TransferTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class FidelityCardDto
{
    public string FidelityCardCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class DeliveryDocumentDto
{
    public int DeliveryDocumentId { get; set; }
    public DateTime? DeleteTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class DeliveryDocumentDetailDto
{
    public int DeliveryDocumentDetailsId { get; set; }
    public int DeliveryDocumentId { get; set; }
}

public class DeliveryDocumentSnDto
{
    public int DeliveryDocumentSnid { get; set; }
    /// <summary>
    /// Links to DeliveryDocumentDetailDto using the same plural DeliveryDocumentDetailsId spelling
    /// that MovementDto also uses.
    /// </summary>
    public int DeliveryDocumentDetailsId { get; set; }
}

public class EntranceGoodDto
{
    public int EntranceGoodsId { get; set; }
    public int DeliveryDocumentId { get; set; }
}

public class StoreDayCloseDto
{
    public int StoreDayCloseId { get; set; }
    public int? StoreId { get; set; }
    public DateTime? TransferTime { get; set; }
    /// <summary>
    /// MoneyMovementDto and StoreDayCloseVatDto each also repeat StoreDayCloseId, the same link
    /// these two lists express by nesting.
    /// </summary>
    public List<MoneyMovementDto> MoneyMovements { get; set; } = new();
    public List<StoreDayCloseVatDto> StoreDayCloseVats { get; set; } = new();
}

public class StoreDayCloseVatDto
{
    public int StoreDayCloseVatId { get; set; }
    public int StoreDayCloseId { get; set; }
}

public class MoneyMovementDto
{
    public int MoneyMovementId { get; set; }
    public int StoreDayCloseId { get; set; }
}

public class SessionDto
{
    public int SessionId { get; set; }
    public DateTime? TransferTime { get; set; }
}

public class TransactionsSignatureDto
{
    public int TransactionSignatureId { get; set; }
    public DateTime? TransferTime { get; set; }
}

public class StoreOrderDto
{
    public int StoreOrderId { get; set; }
    public DateTime? ReceivedTime { get; set; }
}

public class StoreOrderDetailDto
{
    public int StoreOrderDetailId { get; set; }
}

public class BuyerPlanDto
{
    public int BuyerPlanId { get; set; }
}

public class PurchaseOrderDto
{
    /// <summary>
    /// Each purchase-order level carries both a Guid and an int id. Until set, the Guid is
    /// Guid.Empty and the int is 0.
    /// </summary>
    public Guid PurchaseOrderGuid { get; set; }
    public int PurchaseOrderId { get; set; }
    public DateTime? ModifyTime { get; set; }
    /// <summary>
    /// Starts as null despite its non-nullable type, unlike the lists here, which start empty. Code
    /// reading it on a new instance must expect null.
    /// </summary>
    public BuyerPlanDto BuyerPlan { get; set; } = null!;
    public List<PurchaseOrderProductDto> PurchaseOrderProducts { get; set; } = new();
}

public class PurchaseOrderProductDto
{
    public Guid PurchaseOrderProductGuid { get; set; }
    public int PurchaseOrderProductId { get; set; }
    public List<PurchaseOrderStyleDto> PurchaseOrderStyles { get; set; } = new();
}

public class PurchaseOrderStyleDto
{
    public Guid PurchaseOrderStyleGuid { get; set; }
    public int PurchaseOrderStyleId { get; set; }
}

public class StoreVisitorDto
{
    public int StoreVisitorId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class ContactClusterDetailDto
{
    public int ContactClusterDetailId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class FidelityCardLevelDto
{
    public string FidelityCardLevelCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}
