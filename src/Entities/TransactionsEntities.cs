/*
 * Entity Framework Core classes for store transactions, where each class holds little beyond its
 * key, the int ids that link it to a parent, its timestamps and, on a few parents, child
 * collections. Most int keys carry DatabaseGenerated None, so the database never assigns them and
 * each insert must bring its own id. The int keys without that attribute (AlternativeAddress,
 * DeliveryDocumentSn, BuyerPlan) fall back to EF Core's default of a value generated on insert.
 * Parents and children are tied only by matching property names such as MovementId and ReceiptId,
 * which EF Core's conventions turn into relationships.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entities.Entities;

// Store transactions, documents, orders and contacts.

public class AlternativeAddress
{
    public int AlternativeAddressId { get; set; }
    public int? ContactId { get; set; }
}

public class Time
{
    /// <summary>
    /// With DatabaseGenerated None the id must be set before saving: two new Time rows left at 0
    /// clash in the change tracker on the same key, and an id already in the table fails at the
    /// database.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int TimeId { get; set; }
}

public class Progressive
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProgressiveId { get; set; }
}

public class Order : IModifyTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class OrderDetail
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderDetailId { get; set; }
}

public class OrderAction
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderActionId { get; set; }
}

public class OrderDetailGlass
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderDetailGlassId { get; set; }
}

public class OrderDetailDiscount
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderDetailDiscountId { get; set; }
}

public class Movement : IModifyTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MovementId { get; set; }
    /// <summary>
    /// Every link from a movement is a nullable int, so each may stay null and a row can point at
    /// any subset of store, receipt, client and delivery or entrance lines.
    /// </summary>
    public int? StoreId { get; set; }
    public int? ReceiptId { get; set; }
    public int? RelatedClientId { get; set; }
    public int? DeliveryDocumentDetailsId { get; set; }
    public int? EntranceGoodsDeliveryDetailId { get; set; }
    public int? EntranceGoodsOrderDetailId { get; set; }
    public int? Inventory { get; set; }
    public bool ToExport { get; set; }
    public int? OldKey { get; set; }
    public DateTime? ModifyTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
    public DateTime? TransferredTime { get; set; }
    /// <summary>
    /// Both child lists start empty rather than null, so children can be added to a new movement
    /// without a null check, and EF Core copies the movement's key into their MovementId; each
    /// child still needs its own id, since those keys are not generated either.
    /// </summary>
    public ICollection<MovementSn> MovementSns { get; set; } = new List<MovementSn>();
    public ICollection<MovementDiscount> MovementDiscounts { get; set; } = new List<MovementDiscount>();
}

public class MovementSn
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MovementSnId { get; set; }
    /// <summary>
    /// Because this is non-nullable, EF Core treats the link to Movement as required: a MovementSn
    /// cannot be saved without a movement, and deleting the movement cascades to it by default.
    /// </summary>
    public int MovementId { get; set; }
}

public class MovementDiscount
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MovementDiscountId { get; set; }
    public int MovementId { get; set; }
}

public class Receipt
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReceiptId { get; set; }
    public int? StoreId { get; set; }
    public int? ContactId { get; set; }
    public DateTime? TransferredTime { get; set; }
    public ICollection<ReceiptDiscount> ReceiptDiscounts { get; set; } = new List<ReceiptDiscount>();
    public ICollection<ReceiptPayment> ReceiptPayments { get; set; } = new List<ReceiptPayment>();
    /// <summary>
    /// Paired by convention with Movement.ReceiptId, which is nullable, so the link is optional and
    /// a movement may belong to no receipt.
    /// </summary>
    public ICollection<Movement> Movements { get; set; } = new List<Movement>();
}

public class ReceiptPayment
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReceiptPaymentId { get; set; }
    public int ReceiptId { get; set; }
}

public class ReceiptDiscount
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReceiptDiscountId { get; set; }
    public int ReceiptId { get; set; }
}

public class Contact : ILastUpdateTime
{
    /// <summary>
    /// A string key is never generated, so ContactCode must be set before saving; null! only
    /// silences the nullable warning, and ContactId is an ordinary column here, not a key.
    /// </summary>
    [Key]
    public string ContactCode { get; set; } = null!;
    public int ContactId { get; set; }
    public DateTime? TransferTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class FidelityCard : ILastUpdateTime
{
    [Key]
    public string FidelityCardCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class DeliveryDocument
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int DeliveryDocumentId { get; set; }
    public DateTime? DeleteTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class DeliveryDocumentDetail
{
    /// <summary>
    /// [Key] is needed because DeliveryDocumentDetailsId does not match the class name plus Id, so
    /// EF Core's naming convention would find no key; EntranceGoodsId and TransactionSignatureId
    /// below need it for the same reason.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int DeliveryDocumentDetailsId { get; set; }
    public int DeliveryDocumentId { get; set; }
}

public class DeliveryDocumentSn
{
    /// <summary>
    /// Having [Key] without DatabaseGenerated None makes this int key generated by the database on
    /// insert, unlike its neighbours; AppDbContext sets its table name.
    /// </summary>
    [Key]
    public int DeliveryDocumentSnid { get; set; }
    public int DeliveryDocumentDetailsId { get; set; }
}

public class EntranceGood
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int EntranceGoodsId { get; set; }
    public int DeliveryDocumentId { get; set; }
}

public class StoreDayClose
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreDayCloseId { get; set; }
    public int? StoreId { get; set; }
    public DateTime? TransferTime { get; set; }
    public ICollection<MoneyMovement> MoneyMovements { get; set; } = new List<MoneyMovement>();
    public ICollection<StoreDayCloseVat> StoreDayCloseVats { get; set; } = new List<StoreDayCloseVat>();
}

public class StoreDayCloseVat
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreDayCloseVatId { get; set; }
    public int StoreDayCloseId { get; set; }
}

public class MoneyMovement
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MoneyMovementId { get; set; }
    public int StoreDayCloseId { get; set; }
}

public class Session
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SessionId { get; set; }
    public DateTime? TransferTime { get; set; }
}

public class TransactionsSignature
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int TransactionSignatureId { get; set; }
    public DateTime? TransferTime { get; set; }
}

public class StoreOrder
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreOrderId { get; set; }
    public DateTime? ReceivedTime { get; set; }
}

public class StoreOrderDetail
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreOrderDetailId { get; set; }
}

public class BuyerPlan
{
    public int BuyerPlanId { get; set; }
}

public class PurchaseOrder
{
    /// <summary>
    /// The primary key is a Guid, which EF Core fills on add when it is left empty; the int
    /// PurchaseOrderId is not the key, and AppDbContext makes it an identity column.
    /// </summary>
    [Key]
    public Guid PurchaseOrderGuid { get; set; }
    public int PurchaseOrderId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class PurchaseOrderProduct
{
    [Key]
    public Guid PurchaseOrderProductGuid { get; set; }
    public int PurchaseOrderProductId { get; set; }
}

public class PurchaseOrderStyle
{
    [Key]
    public Guid PurchaseOrderStyleGuid { get; set; }
    public int PurchaseOrderStyleId { get; set; }
}

public class StoreVisitor : IModifyTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreVisitorId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class ContactClusterDetail : ILastUpdateTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ContactClusterDetailId { get; set; }
    public DateTime? LastUpdateTime { get; set; }
}

public class FidelityCardLevel : ILastUpdateTime
{
    [Key]
    public string FidelityCardLevelCode { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class IntegrationTimestamp
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int IntegrationTimestampId { get; set; }
    /// <summary>
    /// Timestamp is a non-nullable DateTime, so a row saved without setting it sends
    /// DateTime.MinValue.
    /// </summary>
    public string? Partner { get; set; }
    public string? EntityName { get; set; }
    public DateTime Timestamp { get; set; }
}
