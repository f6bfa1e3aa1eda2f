/*
 * Downloads product, style and price-list data from a remote HTTP service and upserts it into the
 * local EF Core context. Product-side tables each get a query URI built from a watermark (the
 * newest local ModifyTime), optional cluster and company filters, and then pass through GetBigDtos
 * for paging, CheckDtos and UpsertDtos. Price-list syncing writes parent rows before the detail
 * rows that depend on them. The methods share _context, client, storeId, top, cashRegister and
 * _logger. Each public method catches and logs its own exceptions, so a failure skips the
 * remaining steps without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static AutoMapper.Internal.ExpressionFactory;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SyncClient
{
    public partial class SyncClient
    {
        public async Task SyncProducts()
        {
            // Declared outside the try so the catch can name the step that failed; it stays empty
            // if the setup queries throw.
            var tableName = "";
            try
            {
                // Max over a nullable ModifyTime is null on an empty table, so the 1900-01-01
                // fallback makes the first sync request everything. Products, ProductFeatures and
                // ProductSuppliers all reuse this Products watermark.
                var lastUpdateTime = _context.Products.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                // The round-trip "o" format contains colons and may contain a plus sign, so it is
                // escaped before going into the query string.
                var lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);
                // First() throws when no Store row matches storeId, which aborts the whole product
                // sync through the outer catch.
                var companyId = _context.Set<Store>().Where(s => s.StoreId == storeId).Select(s => s.CompanyId).First();


                tableName = "Products";
                var uri = tableName + $"?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId != null)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }
                // A companyId of 0 means no company filter is sent.
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }
                _logger.LogInformation("Getting " + tableName);
                var productDtos = await GetBigDtos<ProductDto, Entities.Entities.Product>(uri);
                CheckDtos(productDtos, tableName);
                // Products are keyed by ProductId; the boolean flag here is false, as for
                // StyleBarcodes, while the other tables pass true.
                await UpsertDtos<ProductDto, Entities.Entities.Product>(tableName, dto => new object[] { dto.ProductId }, false, productDtos);

                tableName = "ProductFeatures";
                uri = tableName + $"?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId != null)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }
                _logger.LogInformation("Getting " + tableName);
                var productFeatureDtos = await GetBigDtos<ProductFeatureDto, Entities.Entities.ProductFeature>(uri);
                CheckDtos(productFeatureDtos, tableName);
                await UpsertDtos<ProductFeatureDto, Entities.Entities.ProductFeature>(tableName, dto => new object[] { dto.ProductFeatureId }, true, productFeatureDtos);



                tableName = "ProductSuppliers";
                uri = tableName + $"?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId != null)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }
                _logger.LogInformation("Getting " + tableName);
                var productSupplierDtos = await GetBigDtos<ProductSupplierDto, Entities.Entities.ProductSupplier>(uri);
                CheckDtos(productSupplierDtos, tableName);
                await UpsertDtos<ProductSupplierDto, Entities.Entities.ProductSupplier>(tableName, dto => new object[] { dto.ProductSupplierId }, true, productSupplierDtos);


                tableName = "Styles";
                // Styles and StyleBarcodes each recompute the watermark from their own table
                // instead of using the Products one.
                lastUpdateTime = _context.Styles.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));
                uri = tableName + $"?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId != null)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                var styleDtos = await GetBigDtos<StyleDto, Entities.Entities.Style>(uri);
                CheckDtos(styleDtos, tableName);
                await UpsertDtos<StyleDto, Entities.Entities.Style>(tableName, dto => new object[] { dto.StyleId }, true, styleDtos);

                tableName = "StyleBarcodes";
                lastUpdateTime = _context.StyleBarcodes.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));
                uri = tableName + $"?lastUpdateTime={lastUpdateTimeUri}";
                // Of the tables here, only StyleBarcodes adds storeId to the URI at this point.
                if (storeId.HasValue)
                {
                    uri += $"&storeId={storeId}";
                }
                if (distributionStoreClusterId != null)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }
                _logger.LogInformation("Getting " + tableName);
                var styleBarcodeDtos = await GetBigDtos<StyleBarcodeDto, Entities.Entities.StyleBarcode>(uri);
                CheckDtos(styleBarcodeDtos, tableName);
                // Barcodes are keyed by the barcode value itself instead of a numeric ID.
                await UpsertDtos<StyleBarcodeDto, Entities.Entities.StyleBarcode>(tableName, dto => new object[] { dto.Barcode }, false, styleBarcodeDtos);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so tables after the failing one are not
                // synced in this run.
                _logger.LogError(ex, "Error downloading " + tableName, ex);
            }
        }

        public async Task SyncPriceLists()
        {
            try
            {
                // Order matters: B2B price lists must be stored before SyncInB2BPriceListDetails,
                // because it filters details against the local B2bpriceLists table.
                await SyncInPriceLists();
                await SyncIn<B2bpriceListDto, B2bpriceList>("B2BPriceLists", dto => new object[] { dto.B2bpriceListId }, true);
                await SyncIn<B2cpriceListDto, B2cpriceList>("B2CPriceLists", dto => new object[] { dto.B2cpriceListId }, true);
                await SyncInB2BPriceListDetails();
                _logger.LogInformation("Finished executing procedure PosSyncInPriceLists");
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so the caller cannot tell whether the
                // sync succeeded.
                _logger.LogError($"Error with exception: {e}");
            }
        }

        private async Task SyncInB2BPriceListDetails()
        {
            // Fetches all details in one request, with no watermark or paging.
            var detailDtos = await client.GetFromJsonAsync<List<B2bpriceListDetailDto>>("B2BPriceListDetails");
            var currentB2bPriceListsIds = _context.B2bpriceLists.Select(x => x.B2bpriceListId);
            // Keeps only details whose B2bpriceListId already exists locally, so details for
            // unsynced lists are dropped instead of being inserted.
            var localListDetailDtos = detailDtos.Where(x => currentB2bPriceListsIds.Contains(x.B2bpriceListId)).ToList();
            await UpsertDtos<B2bpriceListDetailDto, B2bpriceListDetail>("B2BPriceListDetails", dto => new object[] { dto.B2bpriceListDetailId }, true, localListDetailDtos);
        }

        private async Task SyncInPriceLists()
        {
            try
            {
                var (distributionStoreClusterId, companyId, priceListDtos) = await GetPriceListsDtos();
                // Deferred query for products visible to this store: the cluster matches or is
                // null, and the creating company is null or matches.
                var productIds = _context.Products.Where(p => (p.DistributionStoreClusterId == distributionStoreClusterId || p.DistributionStoreClusterId == null) &&
                                                               (p.CreateCompanyId == null || p.CreateCompanyId == companyId)).Select(x => x.ProductId);
                foreach (var priceList in priceListDtos)
                {
                    // The watermark comes from the Products table, not from the price-list
                    // details.
                    var lastUpdateTime = _context.Products.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                    var uri = $"PriceListDetails/{priceList.PriceListId}?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                    _logger.LogInformation("Getting PriceListDetails");
                    var dtoDetail = await GetBigDtos<PriceListsDetailDto, PriceListsDetail>(uri);

                    // An empty result skips the check and still upserts the price-list header.
                    if (dtoDetail.Count() > 0)
                    {
                        // Throws only when no detail at all refers to a known product. For
                        // example, details for products 5 and 9 with only 5 stored locally still
                        // pass. The throw lands in the catch below, so any later price lists are
                        // skipped.
                        if (!dtoDetail.Any(x => productIds.Contains(x.ProductId)))
                        {
                            throw new Exception("Unknown product found, exiting");
                        }
                    }

                    // The header is upserted before its details, one price list at a time, through
                    // a single-element collection.
                    await UpsertDtos<PriceListDto, PriceList>("PriceLists", dto => new object[] { dto.PriceListId }, true, [priceList]);
                    await UpsertDtos<PriceListsDetailDto, PriceListsDetail>("PriceListsDetails", dto => new object[] { dto.PriceListDetailId }, true, dtoDetail);
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
            }
        }

        /// <summary>
        /// Returns the same cluster and company filters that SyncProducts computes, so the product
        /// filter in SyncInPriceLists uses the same scope.
        /// </summary>
        private async Task<(int? distributionStoreClusterId, int companyId, List<PriceListDto> priceListDtos)> GetPriceListsDtos()
        {
            var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);
            var companyId = _context.Set<Store>().Where(s => s.StoreId == storeId).Select(s => s.CompanyId).First();

            _logger.LogInformation("Getting PriceLists");
            var priceListDtos = await client.GetFromJsonAsync<List<PriceListDto>>($"PriceLists?storeId={storeId}");
            return (distributionStoreClusterId, companyId, priceListDtos);
        }

        /// <summary>
        /// The url must already contain a query string, because paging parameters are appended with
        /// '&amp;'. Pages are fetched until a short page or a 404 arrives, and all rows are
        /// collected into one list.
        /// </summary>
        public async Task<List<TDto>> GetBigDtos<TDto, TEntity>(string url) where TEntity : class
        {
            var dtos = new List<TDto>();
            var skipCount = 0;
            // Paging starts at skip=0. storeId and cashRegister are appended for every caller.
            url += $"&top={top}&skip={skipCount}&storeId={storeId}";
            if (cashRegister.HasValue)
            {
                url += $"&cashRegister={cashRegister}";
            }
            while (true)
            {
                try
                {
                    var currentDtos = await client.GetFromJsonAsync<List<TDto>>(url);
                    dtos.AddRange(currentDtos);

                    // A page shorter than top ends the loop. When the total is an exact multiple
                    // of top, one more request returns an empty page (or 404) and ends it.
                    if (currentDtos.Count < top)
                    {
                        // No more data available, exit the loop
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A 404 counts as the end of the data and keeps the pages already collected;
                    // any other error is logged and rethrown to the caller's catch.
                    if (e is HttpRequestException && e.Message.Contains("404 (Not Found)"))
                    {
                        break;
                    }
                    _logger.LogError(e, $"Failed to get DTOs for object {typeof(TEntity)}");
                    throw;
                }

                // Advances the offset by text replacement. For example, with top=500, "skip=0"
                // becomes "skip=500", then "skip=1000"; skipCount is updated afterward, so the old
                // value is the one matched.
                url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                skipCount += top;
            }
            return dtos;
        }
    }
}
