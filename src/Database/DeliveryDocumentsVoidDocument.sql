-- Removes a voided delivery document with its details and their serial numbers.
CREATE PROCEDURE DeliveryDocumentsVoidDocument
    @DeliveryDocumentId int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM DeliveryDocumentSN
    WHERE DeliveryDocumentDetailsId IN
        (SELECT DeliveryDocumentDetailsId FROM DeliveryDocumentDetails WHERE DeliveryDocumentId = @DeliveryDocumentId);

    DELETE FROM DeliveryDocumentDetails WHERE DeliveryDocumentId = @DeliveryDocumentId;

    DELETE FROM DeliveryDocuments WHERE DeliveryDocumentId = @DeliveryDocumentId;
END
GO
