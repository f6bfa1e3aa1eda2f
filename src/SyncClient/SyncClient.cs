/*
 * Downloads reference and store data from a web API into the local database through one shared EF
 * Core context. Construction builds the HTTP client and reads the store and cash-register IDs from
 * database extended properties; those IDs go into most request URLs. SyncTableUpdates must run
 * first: it fills updatedTableNames with tables whose server timestamp is newer. SyncUpdatedTable
 * then downloads only those tables through SyncIn and UpsertDtos, and records the server timestamp
 * so the next run skips them. The SyncInBig variants and SyncLayouts instead request only rows
 * newer than the latest local timestamp.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Models;
using System.Net.Http.Json;


namespace SyncClient
{
    public partial class SyncClient
    {
        const int top = 1000;
        private readonly HttpClient client;
        private readonly AppDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        public int? storeId;
        public int? cashRegister;
        /// <summary>
        /// Keys are lowercased table names and values are the server's LastUpdateTime; filled by
        /// SyncTableUpdates and read by IsTableUpdated and MarkTableAsUpdated.
        /// </summary>
        private Dictionary<string, DateTime?> updatedTableNames = new();
        public SyncClient(AppDbContext context, IConfiguration configuration, IMapper mapper, ILogger<SyncClient> logger)
        {
            _context = context;
            _configuration = configuration;
            _mapper = mapper;
            _logger = logger;

            // Create and configure the HttpClientHandler to accept valid certificates or a configured pinned one
            var pinnedThumbprint = _configuration["SyncWebApiCertificateThumbprint"];
            // A certificate passes when chain validation reports no errors, or when a thumbprint
            // is configured and matches the server certificate's thumbprint ignoring case; with no
            // thumbprint set, only error-free certificates pass.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None ||
                    (!string.IsNullOrEmpty(pinnedThumbprint) && cert != null &&
                     string.Equals(cert.Thumbprint, pinnedThumbprint, StringComparison.OrdinalIgnoreCase))
            };
            // This becomes BaseAddress, and relative request paths such as "TableUpdates" resolve
            // against it, so the base path needs a trailing slash or its last segment is replaced.
            var baseEndpoint = _configuration["SyncWebApiEndpoint"];
            if (baseEndpoint == null)
            {
                throw new Exception("SyncWebApiEndpoint not configured in appsettings.json");
            }
            // Pass the handler to the HttpClient constructor
            client = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseEndpoint),
                Timeout = TimeSpan.FromHours(1),
            };
            _logger.LogDebug("Using Server Endpoint " + baseEndpoint);
            // The IDs are read once, here; a database failure is only logged and leaves both null
            // for every later request.
            GetStoreAndCashRegister();
        }
        public void GetStoreAndCashRegister()
        {

            // Opened explicitly so both raw queries run on one connection, which the finally block
            // closes again.
            _context.Database.OpenConnection();
            try
            {

                // Missing properties leave storeId and cashRegister null, and the sync URLs then
                // carry empty values. Convert.ToInt32 throws on non-numeric text; the catch only
                // logs it.
                var storeIdValue = _context.Database.SqlQueryRaw<string>("select Convert(varchar(10),value) from sys.extended_properties where name = 'StoreId'").ToList().FirstOrDefault();
                if (storeIdValue != null)
                {
                    storeId = Convert.ToInt32(storeIdValue);
                }
                // This sits in the same try as the StoreId read, so a non-numeric StoreId skips
                // this read and leaves cashRegister null.
                var cashRegisterValue = _context.Database.SqlQueryRaw<string>("select Convert(varchar(10),value) from sys.extended_properties where name = 'CashRegister'").ToList().FirstOrDefault();
                if (cashRegisterValue != null)
                {
                    cashRegister = Convert.ToInt32(cashRegisterValue);
                }

            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
            finally
            {
                _context.Database.CloseConnection();
            }

        }
        public async Task SyncTableUpdates()
        {
            _logger.LogInformation("Start Loading Update Tables");
            try
            {
                // GetFromJsonAsync throws on a non-success status, which the catch below logs;
                // null comes back only when the body is JSON null.
                var serverTableUpdates = await client.GetFromJsonAsync<List<TableUpdateDto>>("TableUpdates");
                if (serverTableUpdates == null)
                {
                    _logger.LogInformation("All small tables are up to date");
                    return;
                }
                var tableUpdates = _context.TableUpdates.ToList();
                foreach (var serverTableUpdateDto in serverTableUpdates)
                {

                    // Names match ignoring case, since local rows are stored lowercase by
                    // MarkTableAsUpdated.
                    var clientTableUpdate = tableUpdates.FirstOrDefault(c => c.TableName.Equals(serverTableUpdateDto.TableName, StringComparison.CurrentCultureIgnoreCase));
                    // Check if the client's LastUpdateTime is older than the server's LastUpdateTime
                    if (clientTableUpdate != null)
                    {
                        // A table is collected when it has no local row or the local time is
                        // earlier, e.g. local 10:00 against server 11:00; equal times, or a null
                        // on either side (the lifted comparison is then false), skip it.
                        if (!(clientTableUpdate.LastUpdateTime < serverTableUpdateDto.LastUpdateTime))
                        {
                            continue;
                        }
                    }
                    // Lowercased because IsTableUpdated does a case-sensitive lookup and its
                    // callers pass lowercase names.
                    updatedTableNames.Add(serverTableUpdateDto.TableName.ToLower(), serverTableUpdateDto.LastUpdateTime);
                }

            }




            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        public async Task SyncInPromotionStores()
        {
            try
            {

                _logger.LogInformation("Getting PromotionStores");

                // Null IDs interpolate as empty strings, giving "storeId=&cashregisterId=".
                var dtos = await client.GetFromJsonAsync<List<PromotionStoreDto>>("PromotionStores" + $"?storeId={storeId}&cashregisterId={cashRegister}");
                CheckDtos(dtos, "PromotionStores");
                foreach (var dto in dtos)
                {
                    // Matched on the PromotionId and StoreId pair; the query reads the database,
                    // so an entity added earlier in this loop is not found by it.
                    var entity = await _context.Set<PromotionStore>().FirstOrDefaultAsync(od => od.PromotionId == dto.PromotionId &&
                                                                                               od.StoreId == dto.StoreId

                                                                                               );
                    var isNew = false;
                    if (entity == null)
                    {
                        entity = new PromotionStore();
                        isNew = true;
                    }

                    // Mapping onto the tracked entity lets change detection mark it Modified only
                    // when a mapped value actually differs.
                    _mapper.Map(dto, entity);

                    if (isNew)
                    {
                        _context.Set<PromotionStore>().Add(entity);
                    }
                }

                // Counted before saving because SaveChangesAsync resets these entries to
                // Unchanged.
                var addedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Added);
                var updatedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Modified);

                await _context.SaveChangesAsync();

                _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", "PromotionStores", addedCount, updatedCount);

            }

            catch (Exception ex)

            {
                _logger.LogError(ex, "Error downloading PromotionStores");
            }
        }
        /// <summary>
        /// Downloads one small table only when SyncTableUpdates found it newer on the server, then
        /// records the server timestamp.
        /// </summary>
        public async Task SyncUpdatedTable<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
where TEntity : class
        {
            try
            {


                // When the configured endpoint equals this fixed value, the table is downloaded
                // every time and never marked.
                if (_configuration["SyncWebApiEndpoint"] == "https://10.5.6.224:5001/api/") //debug mode local
                {
                    //always update
                    await SyncIn<TDto, TEntity>(tableName, keySelector, useIdentityInsert);
                }
                else
                {
                    if (IsTableUpdated(tableName.ToLower()))
                    {
                        // The table is marked only when SyncIn downloaded and saved it. SyncIn
                        // catches its own errors, so a failed table stays unmarked and is
                        // downloaded again next run.
                        if (await SyncIn<TDto, TEntity>(tableName, keySelector, useIdentityInsert))
                        {
                            await MarkTableAsUpdated(tableName.ToLower());
                        }
                    }
                }

            }
            catch (Exception ex)

            {
                _logger.LogError($"Error with exception: {ex}");
            }

        }
        /// <summary>
        /// True only for names collected by SyncTableUpdates during this instance's lifetime; the
        /// lookup is case-sensitive.
        /// </summary>
        public bool IsTableUpdated(string tableName)
        {
            if (updatedTableNames.ContainsKey(tableName))
            {
                return true;
            }

            return false;
        }
        public async Task MarkTableAsUpdated(string tableName)
        {
            // Exact comparison against the lowercased name passed in by SyncUpdatedTable, matching
            // how new rows are stored.
            var tableUpdate = _context.TableUpdates.FirstOrDefault(x => x.TableName == tableName);
            if (tableUpdate == null)
            {
                var newTable = new TableUpdate { TableName = tableName.ToLower() };
                var entry = _context.Add(newTable);
                tableUpdate = entry.Entity;
            }
            // The indexer throws for a name never collected; SyncUpdatedTable calls this only
            // after IsTableUpdated returned true. Storing the server time makes the next
            // SyncTableUpdates see equal times and skip the table.
            tableUpdate.LastUpdateTime = updatedTableNames[tableName];
            // Saves every pending change on the shared context, not just this row.
            await _context.SaveChangesAsync();

        }
        /// <summary>
        /// A null list throws so the caller's catch logs it; an empty list is only logged and the
        /// caller goes on, saving nothing new.
        /// </summary>
        public void CheckDtos<TDto>(List<TDto> dtos, string tableName)
        {
            if (dtos == null)
            {
                throw new Exception("Cannot deserialize the api response");
            }

            if (dtos.Count == 0)
            {
                _logger.LogInformation("No data returned");

            }
            else
            {
                _logger.LogDebug("Retrieved {Count} DTOs for {Url}", dtos.Count, tableName);

            }
        }
        /// <summary>
        /// Returns true only when both the download and the save succeeded; any exception is logged
        /// and turned into false.
        /// </summary>
        public async Task<bool> SyncIn<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
        where TEntity : class
        {


            try
            {
                _logger.LogInformation("Getting " + tableName);

                List<TDto>? dtos;
                // "Causes" is requested with a fixed language parameter instead of the store and
                // cash-register IDs.
                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(tableName + "?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(tableName + $"?storeId={storeId}&cashregisterId={cashRegister}");
                }
                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
                return false;
            }
        }
        /// <summary>
        /// Maps each DTO onto the existing entity found by its key, or onto a new one, then saves
        /// them in one batch.
        /// </summary>
        public async Task UpsertDtos<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert, List<TDto> dtos) where TEntity : class
        {
            foreach (var dto in dtos)
            {
                TEntity? entity = null;
                // With a null keySelector no lookup happens, so every DTO is inserted as a new
                // row.
                if (keySelector != null)
                {
                    var key = keySelector(dto);
                    // FindAsync checks tracked entities before the database; the key array must
                    // follow the entity's primary-key order.
                    entity = await _context.Set<TEntity>().FindAsync(key);

                }
                var isNew = false;
                if (entity == null)
                {
                    // Requires TEntity to have a public parameterless constructor.
                    entity = Activator.CreateInstance<TEntity>();
                    isNew = true;
                }

                _mapper.Map(dto, entity);

                if (isNew)
                {
                    _context.Set<TEntity>().Add(entity);
                }
            }
            int addedCount = 0;
            int updatedCount = 0;
            // Without a keySelector, the log reports 0 added and 0 updated.
            if (keySelector != null)
            {
                addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);
            }
            if (useIdentityInsert == false)
            {
                try
                {
                    await _context.SaveChangesAsync();
                }
                catch
                {
                    // The failed entries are dropped so later saves on the shared context do not
                    // send them again.
                    _context.ChangeTracker.Clear();
                    throw;
                }
            }
            else
            {
                // The name is bracket-quoted with any ']' doubled, e.g. "A]B" becomes
                // "[A]B]]"→"[A]]B]"; the API route name is also used as the dbo table name, so the
                // two must match.
                var quotedTableName = "[" + tableName.Replace("]", "]]") + "]";
                // IDENTITY_INSERT applies per session, so the connection is held open so that SET
                // and SaveChanges share it.
                await _context.Database.OpenConnectionAsync();
                try
                {


                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo." + quotedTableName + " ON");
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    // Runs even when the save fails; the exception then propagates to the caller's
                    // catch after the switch is turned off.
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo." + quotedTableName + " OFF");
                    await _context.Database.CloseConnectionAsync();
                    // Clearing the tracker here means the counts of the next UpsertDtos call
                    // start from zero; on the other path, unless its save failed, tracked entries
                    // from earlier tables stay and are counted again.
                    _context.ChangeTracker.Clear();
                }
            }


            _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", tableName, addedCount, updatedCount);


        }


        /// <summary>
        /// Returns the ID of the first store cluster in category "DST" that lists the given store,
        /// or null when none does; the parameter hides the storeId field.
        /// </summary>
        public int? GetDistributionStoreClusterId(int? storeId)
        {
            var query = from sc in _context.StoreClusters
                        join sdc in _context.StoreClusterDetails on sc.StoreClusterId equals sdc.StoreClusterId
                        join cc in _context.ClusterCategories on sc.ClusterCategoryId equals cc.ClusterCategoryId
                        where cc.Code == "DST" && sdc.StoreId == storeId
                        select sc;

            var result = query.FirstOrDefault();
            return result?.StoreClusterId;
        }

        /// <summary>
        /// Requests only rows newer than the latest local timestamp; an empty table falls back to
        /// 1900-01-01, which downloads everything.
        /// </summary>
        public async Task SyncInBigModifyTime<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
 where TEntity : class, IModifyTime
        {
            DateTime lastUpdateTime;

            // StoreItems is tracked by LastUpdateTime instead of the ModifyTime used for every
            // other table here.
            if (tableName == "StoreItems")
            {
                var maxValue = _context.StoreItems.Max(x => x.LastUpdateTime);
                lastUpdateTime = maxValue ?? new DateTime(1900, 1, 1);
            }
            else
            {

                var maxValue = _context.Set<TEntity>().Max(x => x.ModifyTime);
                lastUpdateTime = maxValue ?? new DateTime(1900, 1, 1);
            }
            // The round-trip format contains colons and may carry a '+' offset; escaping keeps the
            // '+' from being decoded as a space on the server.
            string lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o")); // Use ISO 8601 format for consistency

            string uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
            await SyncInBig<TDto, TEntity>(tableName, keySelector, useIdentityInsert, uri);
        }
        public async Task SyncInBigLastUpdateTime<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
 where TEntity : class, ILastUpdateTime
        {

            var maxValue = _context.Set<TEntity>().Max(x => x.LastUpdateTime);
            var lastUpdateTime = maxValue ?? new DateTime(1900, 1, 1);
            string lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o")); // Use ISO 8601 format for consistency

            string uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
            await SyncInBig<TDto, TEntity>(tableName, keySelector, useIdentityInsert, uri);
        }

        /// <summary>
        /// Errors are only logged and nothing is returned, so the next run recomputes the watermark
        /// from whatever was saved.
        /// </summary>
        public async Task SyncInBig<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert, string uri)
        where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting " + tableName);

                var dtos = await GetBigDtos<TDto, TEntity>(uri);
                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
            }
        }

        public async Task SyncLayouts()
        {
            // Declared outside the try so the catch logs the step that failed; it is still empty
            // if the first watermark query throws.
            string tableName = "";
            try
            {
                // Layouts and StoreLayouts are each requested from the newest LastUpdateTime of
                // their own table, so a failed StoreLayouts step is caught up next run.
                var maxValue = _context.Layouts.Max(x => x.LastUpdateTime);
                var lastUpdateTime = maxValue ?? new DateTime(1900, 1, 1);
                string lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o")); // Use ISO 8601 format for consistency

                tableName = "Layouts";
                _logger.LogInformation("Getting " + tableName);

                var layoutDtos = await GetBigDtos<LayoutDto, Entities.Entities.Layout>($"{tableName}?lastUpdateTime={lastUpdateTimeUri}");
                CheckDtos(layoutDtos, tableName);
                // Both tables are saved with identity insert on so the server's key values are
                // kept locally.
                await UpsertDtos<LayoutDto, Entities.Entities.Layout>(tableName, dto => [dto.LayoutId], true, layoutDtos);

                tableName = "StoreLayouts";
                _logger.LogInformation("Getting " + tableName);
                lastUpdateTimeUri = Uri.EscapeDataString((_context.StoreLayouts.Max(x => x.LastUpdateTime) ?? new DateTime(1900, 1, 1)).ToString("o"));

                var storeLayoutDtos = await GetBigDtos<StoreLayoutDto, Entities.Entities.StoreLayout>($"{tableName}?lastUpdateTime={lastUpdateTimeUri}");
                CheckDtos(storeLayoutDtos, tableName);
                await UpsertDtos<StoreLayoutDto, Entities.Entities.StoreLayout>(tableName, dto => [dto.StoreLayoutId], true, storeLayoutDtos);


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName, ex);
            }
        }

    }
}
