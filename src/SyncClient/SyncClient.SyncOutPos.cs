/*
 * Sends locally recorded data to the HQ API over HTTP. SyncOutPos runs five sync steps in a fixed
 * order and logs any exception that escapes one of them; such an exception also skips the steps
 * that follow. The three steps defined here share one pattern. Each loads rows whose TransferTime
 * is null through _context and maps them to DTOs with _mapper. It posts each DTO through client
 * and stamps TransferTime on the matching entity when the response succeeds. It then saves all
 * stamps with one SaveChangesAsync call, so rows that failed stay null and are retried on the next
 * run.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Models;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;

namespace SyncClient;

public partial class SyncClient
{
    public async Task SyncOutPos()
    {
        try
        {
            _logger.LogInformation("Starting SyncOutPos");

            await SyncOutStoreDayClose();
            await SyncOutReceipts();
            await SyncOutMovementsHQR();
            await SyncOutSessionsHQR();
            await SyncOutTransactionSignatures();

            _logger.LogInformation("Ended SyncOutPos");
        }
        catch (Exception e)
        {
            _logger.LogError($"Error with exception: {e}");
        }
    }

    private async Task SyncOutStoreDayClose()
    {
        _logger.LogInformation("Starting SyncOutStoreDayClose");

        // The includes load the money movements and VAT rows so the mapper can fill the DTO's
        // child collections, which are posted together with their day close. Only rows for storeId
        // are selected.
        var entities = await _context.StoreDayCloses
            .Include(x => x.MoneyMovements)
            .Include(x => x.StoreDayCloseVats)
            .Where(x => x.TransferTime == null && x.StoreId == storeId)
            .ToListAsync();

        _logger.LogInformation($"Found {entities.Count} store day closes with {entities.Sum(x => x.MoneyMovements.Count)} money movements and {entities.Sum(x => x.StoreDayCloseVats.Count)} store day close vats to be synced out.");

        var dtos = new List<StoreDayCloseDto>();
        // The DTOs are separate objects, so a success is recorded by finding the entity with the
        // same id rather than on the DTO.
        _mapper.Map(entities, dtos);

        foreach (var dto in dtos)
        {
            try
            {
                var response = await client.PostAsJsonAsync("StoreDayCloses", dto);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"StoreDayCloses with id:{dto.StoreDayCloseId} synced successfully, with {dto.StoreDayCloseVats.Count} vats and {dto.MoneyMovements.Count} money movements");
                    var entity = entities.FirstOrDefault(x => x.StoreDayCloseId == dto.StoreDayCloseId);
                    // Setting TransferTime on the tracked entity only marks it modified. Nothing
                    // is written until the save after the loop, and a DTO with no matching entity
                    // is passed over.
                    if (entity != null) entity.TransferTime = DateTime.Now;
                }
                // Only a 500 response is logged here. Any other non-success status also leaves
                // TransferTime null, so that row is posted again next run.
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    _logger.LogError($"Something went wrong when inserting store day close with id:{dto.StoreDayCloseId} into HQ DB");
                }
            }
            catch (Exception ex)
            {
                // Catching per item lets the remaining DTOs still be posted after one request
                // throws.
                _logger.LogError(ex.ToString());
            }
        }
        // One save persists every stamp from the loop. If the run stops before this line, rows
        // already posted keep a null TransferTime and are sent again.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Ended SyncOutStoreDayClose");
    }

    private async Task SyncOutSessionsHQR()
    {
        _logger.LogInformation("Starting SyncOutSessionsHQR");

        // Sessions are selected by TransferTime alone, with no store filter.
        var entities = await _context.Sessions.Where(x => x.TransferTime == null).ToListAsync();

        _logger.LogInformation($"Found {entities.Count} sessions");

        var dtos = new List<SessionDto>();
        _mapper.Map(entities, dtos);

        foreach (var dto in dtos)
        {
            try
            {
                var response = await client.PostAsJsonAsync("SessionsHQR", dto);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Session with id:{dto.SessionId} synced successfully");
                    var entity = entities.FirstOrDefault(x => x.SessionId == dto.SessionId);
                    // The stamp is held in the change tracker until the save after the loop.
                    if (entity != null) entity.TransferTime = DateTime.Now;
                }
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    _logger.LogError($"Something went wrong when inserting session with id:{dto.SessionId} into HQ DB");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }
        await _context.SaveChangesAsync();

        _logger.LogInformation("Ended SyncOutSessionsHQR");
    }

    private async Task SyncOutTransactionSignatures()
    {
        _logger.LogInformation("Starting SyncOutTransactionSignatures");

        // Signatures are likewise selected by TransferTime alone.
        var entities = await _context.TransactionsSignatures.Where(x => x.TransferTime == null).ToListAsync();

        _logger.LogInformation($"Found {entities.Count} transaction signatures");

        var dtos = new List<TransactionsSignatureDto>();
        _mapper.Map(entities, dtos);

        foreach (var dto in dtos)
        {
            try
            {
                var response = await client.PostAsJsonAsync("TransactionSignatures", dto);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"TransactionSignature with id:{dto.TransactionSignatureId} synced successfully.");
                    var entity = entities.FirstOrDefault(x => x.TransactionSignatureId == dto.TransactionSignatureId);
                    if (entity != null) entity.TransferTime = DateTime.Now;
                }
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    _logger.LogError($"Something went wrong when inserting transaction signature with id:{dto.TransactionSignatureId} into HQ DB");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }
        // Persists the TransferTime stamps of every signature posted successfully in this run.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Ended SyncOutTransactionSignatures");
    }
}
