/*
 * Pushes this store's untransferred receipts to a remote endpoint one at a time and stamps each
 * one the endpoint accepts. Receipts are loaded with their discounts, payments and movements,
 * mapped to DTOs and posted as JSON. The transfer stamps are saved in a single call at the end, so
 * anything left unstamped is picked up again by the next run.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        async Task SyncOutReceipts()
        {
            _logger.LogInformation("Starting SyncOutReceipts");

            // The GroupJoin works as a left join on the contact, so a receipt is held back only
            // while its matched contact has no TransferTime. A receipt with no matching contact
            // row still goes out.
            var receiptsToSend = await _context.Receipts
                .Include(x => x.ReceiptDiscounts)
                .Include(x => x.ReceiptPayments)
                .Include(x => x.Movements)
                .Where(r => r.TransferredTime == null
                && r.StoreId == storeId)
                .GroupJoin(_context.Contacts,
                r => r.ContactId,
                c => c.ContactId,
                (receipt, contacts) => new { Receipt = receipt, Contact = contacts.FirstOrDefault() })
                .Where(x => x.Contact == null || x.Contact.TransferTime != null)
                .Select(x => x.Receipt)
                .ToListAsync();

           _logger.LogInformation($"Found {receiptsToSend.Count} receipts with {receiptsToSend.Sum(x => x.ReceiptDiscounts.Count)} receipt discounts, {receiptsToSend.Sum(x => x.ReceiptPayments.Count)} receipt payments and {receiptsToSend.Sum(x => x.Movements.Count)} movements.");
            List<ReceiptDto> receiptDtos = new List<ReceiptDto>();
            _mapper.Map(receiptsToSend, receiptDtos);
            foreach (var dto in receiptDtos)
            {
                try
                {
                    var response = await client.PostAsJsonAsync("Receipts", dto);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Receipt with id:{dto.ReceiptId} synced successfully, with {dto.ReceiptPayments.Count} payments, {dto.ReceiptDiscounts.Count} discounts and {dto.Movements.Count} movements.");
                        // The DTO is matched back to the tracked entity by ReceiptId, so the stamp
                        // becomes a change the context will save.
                        var transfRec = receiptsToSend.FirstOrDefault(x => x.ReceiptId==dto.ReceiptId);
                        if (transfRec != null)
                            transfRec.TransferredTime = DateTime.Now;
                    }

                    // Other non-success codes are not logged, and the receipt simply stays
                    // unstamped.
                    if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                    {
                        _logger.LogError($"Something went wrong when inserting receipt with id:{dto.ReceiptId} into HQ DB");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }



            }
            // Every stamp set during the loop is written here in one save.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutReceipts");
        }
    }
}
