/*
 * Pushes this store's untransferred stock movements, with their serial numbers and discounts, to
 * the HQ "MovementsHQR" endpoint and stamps each accepted one with a transfer time. Candidates are
 * read through the shared context, mapped to DTOs, posted one by one, and the stamps are written
 * back in a single save at the end. A movement whose post fails keeps a null TransferredTime, so
 * the next call selects it again.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyncClient
{
    #region SyncClient
    public partial class SyncClient
    {
        public async Task SyncOutMovementsHQR()
        {
            _logger.LogInformation("Starting SyncOutMovementsHQR");

            // Contacts are left-joined on RelatedClientId, so a movement is sent only when its
            // client has already been transferred or has no matching contact. Movements linked to
            // delivery, entrance-goods or inventory records are excluded.
            var movements = await _context.Movements.Include(x => x.MovementSns).Include(x => x.MovementDiscounts).GroupJoin(_context.Contacts, m => m.RelatedClientId, c => c.ContactId,(m, c) => new { Movement = m, Contact = c.FirstOrDefault() })
                .Where(x => x.Movement.TransferredTime == null)
                .Where(x => (x.Contact == null)
                       || (x.Contact.TransferTime != null))
                .Where(x => x.Movement.DeliveryDocumentDetailsId == null && x.Movement.EntranceGoodsDeliveryDetailId == null && x.Movement.EntranceGoodsOrderDetailId == null && x.Movement.Inventory == null)
                .Where(x => x.Movement.StoreId == storeId)
                .Select(x => x.Movement)
                .ToListAsync();

            _logger.LogInformation($"Found {movements.Count} movements with {movements.Sum(m => m.MovementSns.Count)} movementSns and {movements.Sum(m => m.MovementDiscounts.Count)} movement discounts");

            var dtos = new List<MovementDto>();
            _mapper.Map(movements, dtos);
            foreach (var dto in dtos)
            {
                // Errors are caught per movement, so one failing post does not stop the rest.
                try
                {
                    var response = await client.PostAsJsonAsync("MovementsHQR", dto);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Movement with id:{dto.MovementId} synced successfully with {dto.MovementDiscounts.Count} discounts and {dto.MovementSns.Count} serial numbers.");
                        // The DTO is matched back to its tracked entity by MovementId, so the
                        // stamp set here is persisted by the save below.
                        var mov = movements.FirstOrDefault(x => x.MovementId == dto.MovementId);
                        if (mov != null) mov.TransferredTime = DateTime.Now;
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        _logger.LogError($"Something went wrong when inserting movement with id:{dto.MovementId} into HQ DB");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }
            // One save commits every stamp. If it is not reached, movements that were already
            // posted stay unstamped and are posted again on the next run.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutMovementsHQR");
        }
    }
    #endregion
}
