/*
 * Pulls delivery documents changed since a stored timestamp from the head office API, then keeps
 * the local database in step with them, and also reloads flagged lookup and security tables. For
 * each changed document the code fetches its details, entrance goods and movements, then the
 * serial-number rows of every collected detail, and upserts each kind through AutoMapper and the
 * shared EF context. Each kind is saved in its own SaveChangesAsync call, in the order headers,
 * details, serial numbers, entrance goods, movements. The reload methods wipe a table when
 * IsTableUpdated flags it, then hand the loading to SyncUpdatedTable. The HTTP client, the context
 * and the paging settings top, storeId and cashRegister are shared with the rest of the class.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;


namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Runs the full delivery-document sync as a single pass. Every failure reaches the outer
        /// catch, which logs it and swallows it, so the caller is never told that the sync failed.
        /// </summary>
        private async Task SyncEntranceGoods()
        {
            try
            {
                // The row is looked up by partner "IPOS" and entity name "EntranceGoods". When no
                // such row exists, the window starts 30 days before the current UTC time.
                var integrationTimestamp=  await _context.IntegrationTimestamps.FirstOrDefaultAsync(x => x.Partner == "IPOS" && x.EntityName == "EntranceGoods");
                DateTime lastUpdateTime = integrationTimestamp == null ? DateTime.UtcNow.AddDays(-30) : integrationTimestamp.Timestamp;

                // The round-trip "o" format contains colons, so the value is escaped before it
                // goes into the query string.
                string url = $"DeliveryDocuments?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
               
                List<DeliveryDocumentDto> deliveryDocumentDtos = new List<DeliveryDocumentDto>();

                int skipCount = 0;
                // Every paged request sends top, skip and storeId, and sends cashRegister only
                // when it is set. The loops below advance skip by top after each full page.
                url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                if (cashRegister != null) url += $"&cashRegister={cashRegister}";
                // Paging stops at the first page with fewer than top rows. With top=100 and 237
                // matching rows, three requests go out with skip 0, 100 and 200, returning 100,
                // 100 and 37 rows. If the total is an exact multiple of top, one extra request is
                // made, and it ends the loop with an empty page or a 404.
                while (true)
                {
                    try
                    {
                        var dtos = await client.GetFromJsonAsync<List<DeliveryDocumentDto>>(url);
                        deliveryDocumentDtos.AddRange(dtos);
                        if (dtos.Count < top)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // A 404 is taken to mean there is no more data, so the rows collected so
                        // far are kept. Any other error is logged and rethrown to the outer catch,
                        // and then none of the saves below run.
                        if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                            break;
                        _logger.LogError(ex, $"Failed to get DTOs for object {typeof(DeliveryDocument)}");
                        throw;
                    }
                    // Paging works by editing the URL text, swapping "skip=0" for "skip=100" and
                    // so on. This depends on the URL holding the exact text skip={skipCount} from
                    // the previous request.
                    url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                    skipCount += top;
                }


                List<DeliveryDocumentDetailDto> deliveryDocumentDetailDtos = new List<DeliveryDocumentDetailDto>();
                List<DeliveryDocumentSnDto> deliveryDocumentSnDtos = new List<DeliveryDocumentSnDto>();
                List<EntranceGoodDto> entranceGoodDtos = new List<EntranceGoodDto>();
                List<MovementDto> movementDtos = new List<MovementDto>();
                foreach (var deliveryDocumentDto in deliveryDocumentDtos)
                {
                    // Deleted documents go straight to the void stored procedure, outside the
                    // change tracker, and their children are never fetched. The interpolated
                    // ExecuteSql sends the id as a parameter. Void calls already made stay in
                    // effect even if a later step throws.
                    if (deliveryDocumentDto.DeleteTime != null)
                    {

                        _context.Database.ExecuteSql($"exec DeliveryDocumentsVoidDocument @DeliveryDocumentId = {deliveryDocumentDto.DeliveryDocumentId}");
                        continue;
                    }
                    // A match here needs both the id and the LastUpdateTime head office reports
                    // for the document. Only documents that do not match get their children
                    // fetched and their header mapped.
                    var deliveryDocument = _context.DeliveryDocuments.FirstOrDefault(x =>
                        x.DeliveryDocumentId == deliveryDocumentDto.DeliveryDocumentId
                        && x.LastUpdateTime == deliveryDocumentDto.LastUpdateTime);
                    if (deliveryDocument == null)
                    {
                        //get det
                        url = $"DeliveryDocumentDetails?deliveryDocumentId={deliveryDocumentDto.DeliveryDocumentId}";
                        // The url and skipCount variables are shared by every paging loop, so each
                        // child request must reset both before building its own query.
                        skipCount = 0;
                        url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                        if (cashRegister != null) url += $"&cashRegister={cashRegister}";
                        while (true)
                        {
                            try
                            {
                                var dtos = await client.GetFromJsonAsync<List<DeliveryDocumentDetailDto>>(url);
                                deliveryDocumentDetailDtos.AddRange(dtos);
                                if (dtos.Count < top)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                                    break;
                                _logger.LogError(ex, $"Failed to get DTOs for object {typeof(DeliveryDocumentDetail)}");
                                throw;
                            }
                            url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                            skipCount += top;
                        }

                        //get eg
                        url = $"EntranceGoods?deliveryDocumentId={deliveryDocumentDto.DeliveryDocumentId}";
                        skipCount = 0;
                        url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                        if (cashRegister != null) url += $"&cashRegister={cashRegister}";
                        while (true)
                        {
                            try
                            {
                                var dtos = await client.GetFromJsonAsync<List<EntranceGoodDto>>(url);
                                entranceGoodDtos.AddRange(dtos);
                                if (dtos.Count < top)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                                    break;
                                _logger.LogError(ex, $"Failed to get DTOs for object {typeof(EntranceGood)}");
                                throw;
                            }
                            url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                            skipCount += top;
                        }



                        //get Mv
                        url = $"Movements/EntranceGoods?deliveryDocumentId={deliveryDocumentDto.DeliveryDocumentId}";
                        skipCount = 0;
                        url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                        if (cashRegister != null) url += $"&cashRegister={cashRegister}";
                        while (true)
                        {
                            try
                            {
                                var dtos = await client.GetFromJsonAsync<List<MovementDto>>(url);
                                movementDtos.AddRange(dtos);
                                if (dtos.Count < top)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                                    break;
                                _logger.LogError(ex, $"Failed to get DTOs for object {typeof(Movement)}");
                                throw;
                            }
                            url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                            skipCount += top;
                        }

                        //save dd
                        deliveryDocument = await _context.DeliveryDocuments.FindAsync(deliveryDocumentDto.DeliveryDocumentId);
                        bool isNew = false;
                        if (deliveryDocument == null)
                        {
                            deliveryDocument = new DeliveryDocument();
                            isNew = true;
                        }
                        // Mapping onto a tracked entity lets EF mark only the properties that
                        // changed as Modified.
                        _mapper.Map(deliveryDocumentDto, deliveryDocument);
                        if (isNew)
                            _context.DeliveryDocuments.Add(deliveryDocument);

                    }
                }

                // Counts are read before saving, because SaveChangesAsync resets tracked entries
                // to Unchanged and the counts would then be zero.
                int addedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Added);
                int updatedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Modified);
                // Headers are committed before any child rows are written. If a later save fails,
                // the headers and any earlier kinds stay stored.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for DeliveryDocuments: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);


                //save det

                foreach (var deliveryDocumentDetailDto in deliveryDocumentDetailDtos)
                {
                    //get sn
                    url = $"DeliveryDocumentSN?deliveryDocumentDetailsId={deliveryDocumentDetailDto.DeliveryDocumentDetailsId}";
                    skipCount = 0;
                    url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                    if (cashRegister != null) url += $"&cashRegister={cashRegister}";
                    while (true)
                    {
                        try
                        {
                            var dtos = await client.GetFromJsonAsync<List<DeliveryDocumentSnDto>>(url);
                            deliveryDocumentSnDtos.AddRange(dtos);
                            if (dtos.Count < top)
                                break;
                        }
                        catch (Exception ex)
                        {
                            if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                                break;
                            _logger.LogError(ex, $"Failed to get DTOs for object {typeof(DeliveryDocumentSn)}");
                            throw;
                        }
                        url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                        skipCount += top;
                    }

                    var deliveryDocumentDetail = await _context.DeliveryDocumentDetails.FindAsync(deliveryDocumentDetailDto.DeliveryDocumentDetailsId);
                    bool isNew = false;
                    if (deliveryDocumentDetail == null)
                    {
                        deliveryDocumentDetail = new DeliveryDocumentDetail();
                        isNew = true;
                    }
                    _mapper.Map(deliveryDocumentDetailDto, deliveryDocumentDetail);
                    if (isNew)
                        _context.DeliveryDocumentDetails.Add(deliveryDocumentDetail);
                }
                // All staged details are written in one save, after every serial fetch has
                // completed.
                addedCount = _context.ChangeTracker.Entries<DeliveryDocumentDetail>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<DeliveryDocumentDetail>().Count(e => e.State == EntityState.Modified);
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for DeliveryDocumentDetails: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);

                foreach (var deliveryDocumentSnDto in deliveryDocumentSnDtos)
                {
                    var deliveryDocumentSn = await _context.DeliveryDocumentSns.FindAsync(deliveryDocumentSnDto.DeliveryDocumentSnid);
                    bool isNew = false;
                    if (deliveryDocumentSn == null)
                    {
                        deliveryDocumentSn = new DeliveryDocumentSn();
                        isNew = true;
                    }
                    _mapper.Map(deliveryDocumentSnDto, deliveryDocumentSn);
                    if (isNew)
                        _context.DeliveryDocumentSns.Add(deliveryDocumentSn);
                }
                addedCount = _context.ChangeTracker.Entries<DeliveryDocumentSn>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<DeliveryDocumentSn>().Count(e => e.State == EntityState.Modified);
                // The connection is opened by hand so that the SET IDENTITY_INSERT statements and
                // SaveChangesAsync run on the same SQL Server session. IDENTITY_INSERT applies to
                // a single session only. With it on, the serial rows keep the ids that head office
                // sent.
                await _context.Database.OpenConnectionAsync(); // Kapcsolat megnyitása
                try
                {
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.DeliveryDocumentSN ON");
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    // The finally block turns IDENTITY_INSERT off and closes the connection even
                    // when the save throws. It also clears the change tracker, so every entity
                    // tracked so far is detached.
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.DeliveryDocumentSN OFF");
                    await _context.Database.CloseConnectionAsync(); // Kapcsolat bezárása
                    _context.ChangeTracker.Clear();
                }
                _logger.LogInformation("Saved changes for DeliveryDocumentSN: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);

                // After the tracker clear, each FindAsync for entrance goods goes to the database
                // rather than to already-tracked entities.
                foreach (var entranceGoodDto in entranceGoodDtos)
                {
                    var entranceGood = await _context.EntranceGoods.FindAsync(entranceGoodDto.EntranceGoodsId);
                    bool isNew = false;

                    if (entranceGood == null)
                    {
                        entranceGood = new EntranceGood();
                        isNew = true;
                    }
                    _mapper.Map(entranceGoodDto, entranceGood);
                    if (isNew)
                        _context.EntranceGoods.Add(entranceGood);
                }

                addedCount = _context.ChangeTracker.Entries<EntranceGood>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<EntranceGood>().Count(e => e.State == EntityState.Modified);
                // Entrance goods are saved as their own batch, after the serial numbers.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for EntranceGoods: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);

                // Movements come last. They are gathered from the Movements/EntranceGoods endpoint
                // for each changed document.
                foreach (var movementDto in movementDtos)
                {
                    var movementObj = await _context.Movements.FindAsync(movementDto.MovementId);
                    bool isNew = false;
                    if (movementObj == null)
                    {
                        movementObj = new Movement();
                        isNew = true;
                    }
                    _mapper.Map(movementDto, movementObj);
                    if (isNew)
                        _context.Movements.Add(movementObj);
                }
                addedCount = _context.ChangeTracker.Entries<Movement>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<Movement>().Count(e => e.State == EntityState.Modified);
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for Movements: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);
            }
            catch (Exception ex)
            {
                // Logging the whole exception as text keeps its stack trace in the message. The
                // method then returns normally.
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// This fully replaces the table when head office flags it: every local row is deleted
        /// before the server copy is loaded. If the load fails, the table stays empty.
        /// </summary>
        private async Task SyncTileMenuStyle()
        {
            if (IsTableUpdated("tilemenustyles")) await _context.TileMenuStyles.ExecuteDeleteAsync();
            await SyncUpdatedTable<TileMenuStyleDto, TileMenuStyle>("TileMenuStyles", dto => new object[] { dto.TileMenuStyleId }, true);
        }

        /// <summary>
        /// This uses the same wipe-then-load pattern as SyncTileMenuStyle, with the
        /// tilemenucategories flag and the TileMenuCategories endpoint, keyed by
        /// TileMenuCategoryId.
        /// </summary>
        private async Task SyncTileMenuCategory()
        {
            if (IsTableUpdated("tilemenucategories")) await _context.TileMenuCategories.ExecuteDeleteAsync();
            await SyncUpdatedTable<TileMenuCategoryDto, TileMenuCategory>("TileMenuCategories", dto => new object[] { dto.TileMenuCategoryId }, true);
        }

        /// <summary>
        /// Store cluster details are reloaded the same way, keyed by StoreClusterDetailId. When the
        /// flag is not set, the rows are only loaded and nothing is deleted first.
        /// </summary>
        private async Task SyncStoreClusterDetail()
        {
            if (IsTableUpdated("storeclusterdetails")) await _context.StoreClusterDetails.ExecuteDeleteAsync();
            await SyncUpdatedTable<StoreClusterDetailDto, StoreClusterDetail>("StoreClusterDetails", dto => new object[] { dto.StoreClusterDetailId }, true);
        }
        /// <summary>
        /// Default causes follow the same pattern, keyed by DefaultCauseId under the defaultcauses
        /// flag.
        /// </summary>
        private async Task SyncInDefaultCause()
        {
            if (IsTableUpdated("defaultcauses")) await _context.DefaultCauses.ExecuteDeleteAsync();
            await SyncUpdatedTable<DefaultCauseDto, DefaultCause>("DefaultCauses", dto => new object[] { dto.DefaultCauseId }, true);
        }


        /// <summary>
        /// Each of the two tables has its own flag. Role-permission rows are deleted before
        /// permission rows, and loading runs the other way round, permissions first and then
        /// role-permissions.
        /// </summary>
        private async Task SyncSecuritySystemPermission()
        {
            if (IsTableUpdated("securitysystemrole_permissions")) await _context.SecuritySystemRolePermissions.ExecuteDeleteAsync();
            if (IsTableUpdated("securitysystempermissions")) await _context.SecuritySystemPermissions.ExecuteDeleteAsync();
            // Security tables are keyed by Oid, and for these tables the third argument to
            // SyncUpdatedTable is false, where the tile, cluster and cause tables pass true.
            await SyncUpdatedTable<SecuritySystemPermissionDto, SecuritySystemPermission>("SecuritySystemPermissions", dto => new object[] { dto.Oid },false);
            await SyncUpdatedTable<SecuritySystemRolePermissionDto, SecuritySystemRolePermission>("SecuritySystemRole_Permissions", dto => new object[] { dto.Oid },false);
        }
        /// <summary>
        /// The user-to-store links are reloaded under the securitysystemuserusers_stores flag,
        /// using the SecuritySystemUserUsers_Stores endpoint.
        /// </summary>
        private async Task SyncSecuritySystemUserUsers_Store()
        {
            if (IsTableUpdated("securitysystemuserusers_stores")) await _context.SecuritySystemUserUsersStores.ExecuteDeleteAsync();
            await SyncUpdatedTable<SecuritySystemUserUsersStoreDto, SecuritySystemUserUsersStore>("SecuritySystemUserUsers_Stores", dto => new object[] { dto.Oid },false);
        }
        /// <summary>
        /// The user-to-role links are reloaded the same way, keyed by Oid, with false as the third
        /// argument.
        /// </summary>
        private async Task SyncSecuritySystemUserUsers_SecuritySystemRoleRoles()
        {
            if (IsTableUpdated("securitysystemuserusers_securitysystemroleroles")) await _context.SecuritySystemUserUsersSecuritySystemRoleRoles.ExecuteDeleteAsync();
            await SyncUpdatedTable<SecuritySystemUserUsersSecuritySystemRoleRoleDto, SecuritySystemUserUsersSecuritySystemRoleRole>("SecuritySystemUserUsers_SecuritySystemRoleRoles", dto => new object[] { dto.Oid },false);
        }
    }
}
