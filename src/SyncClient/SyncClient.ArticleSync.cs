/*
 * Synchronizes a local EF Core database with a server through HTTP JSON calls. SynchronizeAsync
 * stores the server base URL, uploads locally modified movements, downloads each reference table
 * in a fixed order, then transfers movements flagged for export. Uploads and downloads take as
 * their baseline the newest timestamp already stored, and only exchange rows past it. The upload
 * then stamps the server's date back onto the rows it sent. Each table step and the movement
 * transfer catch and log their own exceptions, so one failing step does not stop the later ones.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Number of movements sent per transfermovements request; 250 exported movements go as
        /// batches of 100, 100 and 50.
        /// </summary>
        private const int MAX_TRANSFER_MOVEMENT_QTY = 100;
        /// <summary>
        /// Base server address set by SynchronizeAsync; action paths are appended by plain string
        /// concatenation, with no separator added.
        /// </summary>
        private string _serverApiUrl = "";

        /// <summary>
        /// Each call awaits the previous one, so tables are processed one at a time in the listed
        /// order. The last argument of each download is forwarded to UpsertDtos as
        /// useIdentityInsert; it is true for categories, article-to-category links, special offers
        /// and offer-to-article links.
        /// </summary>
        public async Task SynchronizeAsync(string serverApiUrl)
        {
            _serverApiUrl = serverApiUrl;
            await UploadTable<Movement, MovementDto>("movements/uploadmovements");
            await DownloadTable<ContactDto, Contact>("contacts/download", c => [c.ContactCode], false);
            await DownloadTable<FidelityCardDto, FidelityCard>("fidelitycards/download", c => [c.FidelityCardCode], false);
            await DownloadTable<ArticleDto, Article>("articles/download", a => [a.ArticleCode], false);
            await DownloadTable<CategoryDto, Category>("categories/download", c => [c.CategoryId], true);
            await DownloadTable<Article2CategoryDto, Article2Category>("article2categories/download",
                a => [a.ArticleCode, a.CategoryId], true);
            await DownloadTable<BarcodeDto, Barcode>("barcodes/download", b => [b.Barcode1], false);
            await DownloadTable<SpecialOperationDto, SpecialOperation>("specialoperations/download",
                s => [s.SpecialOperationCode], false);
            await DownloadTable<SpecialOfferDto, SpecialOffer>("specialoffers/download",
                s => [s.SpecialOfferCode], true);
            await DownloadTable<SpecialOffer2ArticleDto, SpecialOffer2Article>("specialoffer2articles/download",
                s => [s.ArticleCode, s.SpecialOfferCode], true);
            await DownloadTable<FidelityCardLevelDto, FidelityCardLevel>("fidelitycardlevels/download",
                f => [f.FidelityCardLevelCode], false);
            await TransferMovements();
        }

        /// <summary>
        /// Sends rows modified after the newest recorded sync stamp, then writes the server's
        /// returned timestamp onto them; when nothing changed, no request is made.
        /// </summary>
        private async Task UploadTable<TEntity, TDto>(string actionName) where TEntity : class, IModifyTime
        {
            try
            {
                // The upload baseline is the last sync date stamped by AssignSyncDateAsync, or
                // 1900-01-01 when the table is empty or all values are null.
                DateTime lastUpdate = await _context.Set<TEntity>().MaxAsync(x => EF.Property<DateTime?>(x, "LastUpdateTime")) ?? new DateTime(1900, 1, 1);
                List<TEntity> entities = await _context.Set<TEntity>().Where(e => e.ModifyTime > lastUpdate).ToListAsync();
                _logger.LogInformation($"Uploading {typeof(TDto).Name}s");
                if (entities.Count > 0)
                {
                    UploadResultDto uploadResult = await UploadDtosAsync<TDto>(actionName, entities);
                    // The stamp is written only when the server returned a date later than
                    // DateTime.MinValue. Otherwise the baseline stays the same, so the same rows
                    // are selected and sent again on the next run.
                    if (uploadResult.LastUpdate > DateTime.MinValue)
                        await AssignSyncDateAsync(entities, uploadResult.LastUpdate);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error uploading {typeof(TDto).Name}s");
            }
        }

        /// <summary>
        /// Maps the entities through AutoMapper into a DTO list and posts it as JSON. A non-success
        /// status throws from EnsureSuccessStatusCode and ends in the catch of UploadTable, and a
        /// null body yields a new UploadResultDto.
        /// </summary>
        private async Task<UploadResultDto> UploadDtosAsync<TDto>(string actionName, IEnumerable<object> entities)
        {
            List<TDto> dtos = _mapper.Map<List<TDto>>(entities);
            HttpResponseMessage response = await client.PostAsJsonAsync(_serverApiUrl + actionName, dtos);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<UploadResultDto>() ?? new UploadResultDto();
        }

        /// <summary>
        /// Sets LastUpdateTime by name through the change tracker, matching the EF.Property access
        /// used to read it, and saves all rows in a single SaveChangesAsync call.
        /// </summary>
        private async Task AssignSyncDateAsync<TEntity>(List<TEntity> entities, DateTime syncDate) where TEntity : class
        {
            foreach (TEntity entity in entities)
                _context.Entry(entity).Property("LastUpdateTime").CurrentValue = syncDate;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Requests only rows newer than the latest LastUpdateTime stored locally, checks them with
        /// CheckDtos, and passes them to UpsertDtos with the mapped database table name, the key
        /// selector and the identity-insert flag.
        /// </summary>
        private async Task DownloadTable<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert) where TEntity : class, ILastUpdateTime
        {
            try
            {
                string actionName = tableName;
                DateTime lastUpdate = _context.Set<TEntity>().Max(x => x.LastUpdateTime) ?? new DateTime(1900, 1, 1);
                // An empty table gives "?lastUpdateTime=1900-01-01T00%3A00%3A00.0000000", because
                // the round-trip "o" format is escaped so its colons become %3A.
                actionName += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdate.ToString("o"))}";
                _logger.LogInformation($"Getting {tableName}");

                List<TDto> dtos = await GetBigDtos<TDto, TEntity>(actionName);
                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(_context.Model.FindEntityType(typeof(TEntity))!.GetTableName()!, keySelector, useIdentityInsert, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error downloading {tableName}", ex);
            }
        }
        /// <summary>
        /// Same flow as DownloadTable, except the baseline is the newest ModifyTime and the route
        /// name itself is passed to UpsertDtos as the table name.
        /// </summary>
        private async Task DownloadModifiedTable<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert) where TEntity : class, IModifyTime
        {
            try
            {
                string actionName = tableName;
                DateTime lastUpdate = _context.Set<TEntity>().Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                actionName += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdate.ToString("o"))}";
                _logger.LogInformation($"Getting {tableName}");

                List<TDto> dtos = await GetBigDtos<TDto, TEntity>(actionName);
                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error downloading {tableName}", ex);
            }
        }

        /// <summary>
        /// Sends movements flagged ToExport in batches, lets the server assign keys, then renumbers
        /// the local rows to match.
        /// </summary>
        private async Task TransferMovements()
        {
            try
            {
                List<Movement> movements = await _context.Movements
                    .Where(m => m.ToExport)
                    .ToListAsync();
                _logger.LogInformation("Transferring movements");

                for (int i = 0; i < movements.Count; i += MAX_TRANSFER_MOVEMENT_QTY)
                {
                    List<Movement> currentMovements = movements.Skip(i).Take(MAX_TRANSFER_MOVEMENT_QTY).ToList();
                    List<MovementDto> movementDtos = _mapper.Map<List<MovementDto>>(currentMovements);
                    HttpResponseMessage? response = await client.PostAsJsonAsync(_serverApiUrl +
                        "movements/transfermovements", movementDtos);
                    // The server answers with the key of the last movement it stored for this
                    // batch.
                    int serverKeyLastMovement = await response.Content.ReadFromJsonAsync<int>();

                    // The original client key is kept in OldKey on both the entities and the DTOs
                    // before any renumbering.
                    foreach (Movement movement in currentMovements)
                        movement.OldKey = movement.MovementId;
                    foreach (MovementDto movementDto in movementDtos)
                        movementDto.OldKey = movementDto.MovementId;
                    // The batch is never empty, because the loop runs only while i is below the
                    // count, so Last() cannot throw.
                    int clientKeyLastMovement = currentMovements.Last().MovementId;
                    // Every key is shifted by one offset, so the batch's last movement lands on
                    // the server key and the others keep their spacing. For example, client keys
                    // 5, 6 and 7 with server key 107 become 105, 106 and 107.
                    foreach (MovementDto movementDto in movementDtos)
                        movementDto.MovementId = movementDto.MovementId - clientKeyLastMovement + serverKeyLastMovement;

                    response = await client.PostAsJsonAsync(_serverApiUrl +
                        "movements/correctoldkeymovements", movementDtos);
                    // The returned timestamp is stamped as LastUpdateTime on every movement of the
                    // batch.
                    DateTime lastUpdateTime = await response.Content.ReadFromJsonAsync<DateTime>();

                    foreach (Movement movement in currentMovements)
                        movement.LastUpdateTime = lastUpdateTime;
                    // Saving per batch means a failure in a later batch leaves earlier batches
                    // already renumbered and stamped, while the exception stops the remaining
                    // batches. The key is renumbered in the database after the save, since EF
                    // Core does not change a tracked entity's key.
                    await _context.SaveChangesAsync();
                    // Each row is found by its old key, which the tracked entity still holds, and
                    // is updated directly in the database with the same offset that was applied to
                    // the DTOs.
                    foreach (Movement movement in currentMovements)
                        await _context.Movements.Where(m => m.MovementId == movement.MovementId)
                            .ExecuteUpdateAsync(s => s.SetProperty(m => m.MovementId, movement.MovementId - clientKeyLastMovement + serverKeyLastMovement));
                    // The count is cumulative, so after the second of three batches for 250
                    // movements it logs "Transferred 200 of 250 movements".
                    _logger.LogInformation("Transferred " + (i + currentMovements.Count) + " of " + movements.Count + " movements");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error transferring movements");
            }
        }
    }
}
