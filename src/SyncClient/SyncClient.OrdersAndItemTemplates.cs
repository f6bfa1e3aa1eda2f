/*
 * Pulls item templates, purchase orders, store orders, alternative addresses and work orders from
 * the head-office API into the local database. Several methods find the newest local timestamp,
 * request only the records changed since then, and pass the results to the shared UpsertDtos,
 * SyncIn or SyncInBigModifyTime helpers. Nested child collections are flattened out and cleared
 * from their parents, so each table is upserted on its own, parents before children. Except for
 * SyncInItemTemplates, each method catches and logs its own exceptions, so a failure ends that
 * method without reaching the caller.
 */
using System.Net.Http.Json;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Models;

namespace SyncClient
{
    public partial class SyncClient
    {
        private async Task SyncInItemTemplates()
        {
            string url = "ItemTemplates";
            // On an empty table Max yields null, so the 1900-01-01 fallback requests every record.
            // The "o" round-trip format keeps fractional seconds, and escaping protects the colons
            // and offset sign in the query string.
            var max = _context.ItemTemplates.Max(x => x.ModifyTime);
            var localUpdateAt = max ?? new DateTime(1900, 1, 1);
            url += $"?lastUpdateTime={Uri.EscapeDataString(localUpdateAt.ToString("o"))}";
            var dtos = await GetBigDtos<ItemTemplateDto, ItemTemplate>(url);
            CheckDtos(dtos, "ItemTemplates");
            //flatten item template detail from respone dto
            var itemTemplateDetails = dtos.SelectMany(x => x.ItemTemplateDetails).ToList();
            //remove item template item from parent dto then sync in later
            foreach (var dto in dtos)
            {
                // The details were already copied into itemTemplateDetails, so clearing them here
                // lets the template upsert send only parent rows. The details go in afterwards
                // under their own key.
                dto.ItemTemplateDetails = null!;
            }

            //detele custom item where is not exist in HO
            await DeleteItemTemplatesNotFoundInHQ();

            //sync
            await SyncIn<ItemTemplateRowTypeDto, ItemTemplateRowType>("ItemTemplateRowTypes", dto => [dto.RowType!], false);
            // Row types, then templates, then details are written in this order so each row's
            // parent exists before the row itself.
            await UpsertDtos<ItemTemplateDto, ItemTemplate>("ItemTemplates", dto => [dto.ItemTemplateId!], true, dtos);
            await UpsertDtos<ItemTemplateDetailDto, ItemTemplateDetail>(
                "ItemTemplateDetails", dto => [dto.ItemTemplateDetailId!], true, itemTemplateDetails);
        }
        private async Task DeleteItemTemplatesNotFoundInHQ()
        {
            try
            {
                //get ids have in Headoffice database
                var idsInHO = await client.GetFromJsonAsync<List<int>>($"ItemTemplates\\Ids");

                // A null or empty id list skips the delete, so an empty head-office reply never
                // clears the local templates.
                if (idsInHO != null && idsInHO.Any())
                {
                    // Details are deleted before their templates, so no detail row is left
                    // pointing at a removed template.
                    string query = $"DELETE FROM ItemTemplateDetails where ItemTemplateId NOT IN({string.Join(",", idsInHO)}) ";
                    query += $"DELETE FROM ItemTemplates where ItemTemplateId NOT IN({string.Join(",", idsInHO)})";
                    _context.Database.ExecuteSqlRaw(query, "Inactive");
                }

            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        private async Task SyncInPurchaseOrders()
        {
            try
            {
                string url = "PurchaseOrders";
                //get last update time
                var max = _context.PurchaseOrders.Max(x => x.ModifyTime);
                var localUpdateAt = max ?? new DateTime(1900, 1, 1);
                //add parameter 
                url += $"?lastUpdateTime={Uri.EscapeDataString(localUpdateAt.ToString("o"))}";
                //get from server
                var dtos = await GetBigDtos<PurchaseOrderDto, PurchaseOrder>(url);
                CheckDtos(dtos, "PurchaseOrders");

                // Select keeps one BuyerPlan per order, so two orders that share a plan put that
                // plan in the list twice.
                var buyerPlans = dtos
                    .Select(x => x.BuyerPlan)
                    .ToList();

                var purchaseOrderProducts = dtos
                    .SelectMany(x => x.PurchaseOrderProducts)
                    .ToList();
                // ToList gathers the styles into a separate list before the loop below sets
                // PurchaseOrderStyles to null, so clearing the products later does not empty this
                // list.
                var purchaseOrderStyles = purchaseOrderProducts
                    .SelectMany(x => x.PurchaseOrderStyles)
                    .ToList();

                //sync BuyerPlan
                await UpsertDtos<BuyerPlanDto, BuyerPlan>("BuyerPlans", dto => [dto!.BuyerPlanId], true, buyerPlans);

                // The buyer plans are already upserted at this point. Clearing the nested objects
                // means each of the following upserts sends only its own table's rows, in the
                // order orders, products, then styles.
                foreach (var dto in dtos)
                {
                    
                    dto.BuyerPlan = null!;
                    dto.PurchaseOrderProducts = null!;
                }
                foreach (var dto in purchaseOrderProducts)
                {

                    dto.PurchaseOrderStyles = null!;
                }

                //sync purchase oder
                await UpsertDtos<PurchaseOrderDto, PurchaseOrder>("PurchaseOrders", dto => [dto!.PurchaseOrderGuid!], true, dtos);

                //sync purchase oder product
                await UpsertDtos<PurchaseOrderProductDto, PurchaseOrderProduct>("PurchaseOrderProducts", dto => [dto!.PurchaseOrderProductGuid!], true, purchaseOrderProducts);

                //sync purchase oder style
                await UpsertDtos<PurchaseOrderStyleDto, PurchaseOrderStyle>("PurchaseOrderStyles", dto => [dto!.PurchaseOrderStyleGuid!], true, purchaseOrderStyles);

            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }


        }

        private async Task SyncInStoreOrders()
        {
            try
            {
                string url = "StoreOrders";
                // The watermark here is ReceivedTime rather than ModifyTime, and the result skips
                // CheckDtos before the upsert.
                var max = _context.StoreOrders.Max(x => x.ReceivedTime);
                var localUpdateAt = max ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(localUpdateAt.ToString("o"))}";
                var dtos = await GetBigDtos<StoreOrderDto, StoreOrder>(url);
                await UpsertDtos<StoreOrderDto, StoreOrder>("StoreOrders", dto => [dto.StoreOrderId!], false, dtos);
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        private async Task SyncAlternativeAddresses()
        {
            try
            {
                var tableName = "AlternativeAddresses";
                // The sync runs only when IsTableUpdated reports a change for the lower-cased name
                // "alternativeaddresses".
                if (IsTableUpdated(tableName.ToLower()))
                {
                    //get ids from local Contacts table
                    var ids = await _context.Set<Contact>().Select(x => x.ContactId).ToListAsync();
                    _logger.LogInformation("Getting AlternativeAddresses");
                    List<AlternativeAddressDto> alternativeAddressDtos = [];
                    //foreach ids contact, get all alternatives address
                    foreach (var id in ids)
                    {
                        // One request is made per local contact, so 200 contacts cost 200 round
                        // trips. The results are appended into a single list for one upsert.
                        var d = await client.GetFromJsonAsync<List<AlternativeAddressDto>>(
                               $"AlternativeAddresses?storeId={storeId}&cashregisterId={cashRegister}&contactId={id}");
                        alternativeAddressDtos.AddRange(d!);
                    }

                    CheckDtos(alternativeAddressDtos, "AlternativeAdresses");
                    await UpsertDtos<AlternativeAddressDto, AlternativeAddress>(
                        "AlternativeAddresses", dto => [dto.AlternativeAddressId!], true, alternativeAddressDtos);

                    // The table is marked only after the upsert completes. Any exception jumps to
                    // the catch and leaves the flag unset, so the next run tries again.
                    await MarkTableAsUpdated(tableName.ToLower());
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }


        private async Task SyncInWorkOrders()
        {
            try
            {
                await SyncInBigModifyTime<OrderDto, Order>(
                      "Orders", dto => [dto.OrderId!],
                      false); 
                
                  // Movements are fetched only if the Orders call did not throw, because both
                  // calls share one try block.
                  await SyncInBigModifyTime<MovementDto, Movement>(
                      "Movements/OrderMovements", dto => [dto.MovementId!],
                      false);
            }
            catch (System.Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                
            }

        }
    }
}
