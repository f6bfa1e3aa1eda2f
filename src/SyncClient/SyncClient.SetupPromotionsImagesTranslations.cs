/*
 * Pulls store setup, promotions, product images and translations from the head office API through
 * the shared HttpClient, and writes them into the local database through the shared EF Core
 * context. The outer sync methods catch and log exceptions instead of rethrowing them, so a caller
 * sees a failed step only in the log. Promotions run as a fixed chain. First, promotions missing
 * from head office are deleted and promotion rows are synced. Then each promotion's details are
 * replaced, followed by stores and excluded details. Product images are synced, their icons are
 * copied onto products and stale images are deleted; translations are synced and then copied onto
 * the names of the entities they describe.
 */
using AutoMapper;
using Dtos;
using Models;
using Entities.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Mirrors the head office store setup for this store and cash register, but only when
        /// IsTableUpdated reports a change for the lowercased name "storesetup". System settings
        /// that head office no longer sends are deleted, then each received row is inserted or
        /// updated, and all pending changes are saved with identity insert switched on so that
        /// explicit identity values on new rows can be written.
        /// </summary>
        private async Task SyncStoreSetup()
        {
            try
            {
                if (IsTableUpdated("StoreSetup".ToLower()))
                {
                    var dtos = await client.GetFromJsonAsync<List<StoreSetupDto>>($"StoreSetup?storeId={storeId}&cashregisterId={cashRegister}");

                    CheckDtos(dtos, "StoreSetup");

                    if (dtos != null)
                    {
                        Console.WriteLine("");
                        // Each parameter name becomes a SQL parameter, with a null name sent as an
                        // empty string. If head office sent no rows, one empty-string value is
                        // added so the IN list below is never empty, which would be invalid SQL;
                        // with that value the delete removes every system setting whose name is
                        // not empty.
                        var parameterNames = dtos.Select(x => (object)(x.ParameterName ?? string.Empty)).ToList();
                        if (parameterNames.Count == 0)
                            parameterNames.Add(string.Empty);

                        string sqlAux = "BEGIN TRANSACTION ";

                        // ExecuteSqlRaw turns the {0}, {1}, ... placeholders into parameters bound
                        // to parameterNames in order, so for three names the clause reads NOT IN
                        // ({0},{1},{2}). Only rows flagged IsSystemSetting=1 can be deleted, so
                        // local settings without that flag survive.
                        sqlAux = sqlAux + "DELETE FROM StoreSetup WHERE ParameterName NOT IN (" + string.Join(",", parameterNames.Select((x, i) => "{" + i + "}")) + ") AND IsSystemSetting=1  ";
                        sqlAux = sqlAux + "COMMIT TRANSACTION";

                        await _context.Database.ExecuteSqlRawAsync(sqlAux, parameterNames);
                        await _context.SaveChangesAsync();
                    }

                    foreach (var dto in dtos)
                    {
                        // A row is matched on store, parameter name and parameter attribute
                        // together; the same name with another attribute counts as a different
                        // row.
                        var storeSetup = await _context.Set<StoreSetup>().FirstOrDefaultAsync(x => x.StoreId == dto.StoreId && x.ParameterName == dto.ParameterName && x.ParameterAttribute == dto.ParameterAttribute);
                        bool insert = false;

                        // With no local match, a new entity is created, and it is only added to
                        // the context after the mapper has filled it.
                        if (storeSetup == null)
                        {
                            storeSetup = new StoreSetup();
                            insert = true;
                        }
                        try
                        {
                            var changedEntriesCopy = _context.ChangeTracker.Entries<StoreSetup>().Where(e => e.State == EntityState.Added).Count();
                        }
                        catch
                        {
                            Console.WriteLine();
                        }

                        // Mapping onto the tracked entity copies the DTO values into it, so an
                        // existing row becomes Modified without an explicit Update call.
                        _mapper.Map<StoreSetupDto, StoreSetup>(dto, storeSetup);

                        if (insert)
                            _context.Set<StoreSetup>().Add(storeSetup);
                    }



                    var addedEntriesCount = _context.ChangeTracker.Entries<StoreSetup>().Where(e => e.State == EntityState.Added).Count();
                    var modifiedEntriesCount = _context.ChangeTracker.Entries<StoreSetup>().Where(e => e.State == EntityState.Modified).Count();

                    // SQL Server scopes IDENTITY_INSERT to a session, so the connection is opened
                    // by hand to keep the switch-on, the SaveChanges inserts and the switch-off on
                    // one connection; if EF opened and closed the connection per command, the
                    // setting would not apply to the inserts.
                    await _context.Database.OpenConnectionAsync();
                    try
                    {
                        await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.StoreSetup ON");
                        await _context.SaveChangesAsync();
                    }
                    finally
                    {
                        // Runs even if saving fails, so the setting is switched off before the
                        // connection closes. Clearing the change tracker afterwards leaves no
                        // StoreSetup entities, including ones from a failed save, tracked for the
                        // next method that uses the context.
                        await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.StoreSetup OFF");
                        await _context.Database.CloseConnectionAsync();
                        _context.ChangeTracker.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller carries on as if the sync
                // had completed.
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Runs the whole promotions sync in a fixed order. Local promotions unknown to head office
        /// go first, then promotion rows are synced, and then the promotions now stored locally
        /// drive the details and excluded-details steps. Details run before SyncInPromotionStores
        /// because the details step removes each promotion's store links. An exception anywhere in
        /// the chain stops the remaining steps and is only logged.
        /// </summary>
        public async Task SyncInPromotionsPOS()
        {
            try
            {
                _logger.LogInformation($"Getting Promotions ids");
                var promotionIds = await client.GetFromJsonAsync<List<int>>($"Promotions\\Ids");

                _logger.LogInformation($"Deleting Promotions not present in HQ");
                // A null response skips the deletion, and an empty list is ignored inside
                // DeletePromotionsNotPresentInHQ, so no local promotion is removed on an empty
                // answer.
                if (promotionIds != null)
                {
                    DeletePromotionsNotPresentInHQ(promotionIds);
                }

                await SyncInBigLastUpdateTime<PromotionDto, Promotion>("Promotions", dto => new object[] { dto.PromotionId }, false);

                // Read from the local database after the sync, so the list holds every promotion
                // kept locally, not only those changed in this run.
                List<Promotion> promotionsList = _context.Promotions.ToList();
                List<int> promotionsIds = promotionsList.Select(p => p.PromotionId).ToList();

                _logger.LogInformation($"Getting Promotions Details");

                await SyncInPromotionDetails(promotionsList);

                await SyncInPromotionStores();

                await SyncPromotionDetailsExcluded(promotionsIds);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in SyncPromotions: {ex}", ex);
            }
        }

        /// <summary>
        /// For each promotion, fetches its details, removes its store links and details, then
        /// upserts the fetched details. This makes one HTTP call per promotion. It runs before
        /// SyncInPromotionStores in SyncInPromotionsPOS.
        /// </summary>
        private async Task SyncInPromotionDetails(List<Promotion> promotionsList)
        {
            foreach (var promotion in promotionsList)
            {
                // Each promotion's details are fetched for this store and cash register before
                // anything is removed, so a failed request leaves that promotion's stored rows in
                // place and ends the loop for the remaining promotions.
                var promotionDetailsDtos = await client.GetFromJsonAsync<List<PromotionDetailDto>>($"PromotionDetails\\{promotion.PromotionId}\\" +
                                                                                                   $"?storeId={storeId}&cashregisterId={cashRegister}");

                // The collections are loaded explicitly so RemoveRange has the tracked rows to
                // delete; an unloaded navigation has nothing in it to remove.
                _context.Entry(promotion).Collection(p => p.PromotionStores).Load();
                _context.RemoveRange(promotion.PromotionStores);

                _context.Entry(promotion).Collection(p => p.PromotionDetails).Load();
                _context.RemoveRange(promotion.PromotionDetails);

                // The deletes are saved before the upsert, so the details written next land in a
                // table that no longer holds this promotion's old rows.
                await _context.SaveChangesAsync();

                await UpsertDtos<PromotionDetailDto, PromotionDetail>("PromotionDetails", dto => new object[] { dto.PromotionDetailId }, true, promotionDetailsDtos);
            }
        }

        /// <summary>
        /// Replaces the excluded details for the given promotions. Head office rows are fetched
        /// first, then local rows for them are deleted and head office rows for the same
        /// promotions are upserted.
        /// </summary>
        public async Task SyncPromotionDetailsExcluded(List<Int32> promotionsIds)
        {
            try
            {
                _logger.LogInformation($"Getting Promotions details excluded");
                //Get all promotion details excluded for all the promotion to prevent multiple calls to API

                var promotionDetailsExcludedHQ = await client.GetFromJsonAsync<List<PromotionDetailsExcludedDto>>("PromotionDetailsExcluded");

                _logger.LogInformation($"Deleting Promotions details excluded already present in HQ");
                // The ids are joined straight into the IN clause, so ids 3 and 7 give IN(3,7); an
                // empty list would give IN(), which is invalid SQL, so the delete is skipped in
                // that case.
                if (promotionsIds.Count > 0)
                {
                    //delete Promotions details excluded for each promotion
                    string sql = "DELETE FROM dbo.PromotionDetailsExcluded WHERE PromotionId IN(" + string.Join(",", promotionsIds) + ")";
                    _context.Database.ExecuteSqlRaw(sql, "Inactive");
                }

                //Only sync in the ones that are for the promotions of this stores
                if (promotionDetailsExcludedHQ != null && promotionDetailsExcludedHQ.Count > 0)
                {
                    // Head office returns excluded details for all promotions; only those whose
                    // PromotionId is among the local promotion ids are upserted, so rows for
                    // promotions absent here are dropped.
                    await UpsertDtos<PromotionDetailsExcludedDto, PromotionDetailsExcluded>("PromotionDetailsExcluded", dto => new object[] { dto.PromotionDetailExcludedId }, true,
                        promotionDetailsExcludedHQ.Where(dE => promotionsIds.Contains(dE.PromotionId)).ToList());
                }
            }
            catch (Exception ex)
            {
                // Because the head office fetch comes first, a failed request is logged here
                // before any local row has been deleted.
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Deletes, in one transaction, every local promotion whose id head office did not list,
        /// together with its details and store links. The child tables are cleared before
        /// Promotions so that no detail or store row is left pointing at a deleted promotion.
        /// </summary>
        public void DeletePromotionsNotPresentInHQ(List<Int32> promotionIds)
        {
            try
            {
                // An empty list would make NOT IN () invalid SQL, so with no ids nothing is
                // deleted.
                if (promotionIds.Count > 0)
                {

                    string sqlAux = "BEGIN TRANSACTION ";

                    // For ids 1 and 2, each statement reads NOT IN (1,2); the ints are joined
                    // directly into the text.
                    sqlAux = sqlAux + "DELETE FROM PromotionDetails WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";
                    sqlAux = sqlAux + "DELETE FROM PromotionStores WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";
                    sqlAux = sqlAux + "DELETE FROM Promotions WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";

                    sqlAux = sqlAux + "COMMIT TRANSACTION";

                    _context.Database.ExecuteSqlRaw(sqlAux, "Inactive");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Syncs image rows, copies each product's icon from its images, and then deletes images
        /// head office no longer lists. Icons are copied before the delete, so a product whose
        /// image is removed in the same run keeps the icon copied from it. SetProductsImageIcons
        /// catches its own errors, so the delete still runs if copying icons fails.
        /// </summary>
        public async Task SyncInProductImagesPOS()
        {
            try
            {
                await SyncInBigModifyTime<ProductImageDto, ProductImage>("ProductImages", dto => new object[] { dto.ProductImageId }, true);
                SetProductsImageIcons();

                await DeleteProductImagesNotFoundInHQ();

            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        public async Task DeleteProductImagesNotFoundInHQ()
        {
            // This method has no catch of its own; a failed request propagates to
            // SyncInProductImagesPOS, which logs it.
            var productImageIds = await client.GetFromJsonAsync<List<Int32>>($"ProductImages\\Ids");

            // A null or empty id list deletes nothing; with ids 4 and 9 the statement reads NOT
            // IN(4,9).
            if (productImageIds != null && productImageIds.Count > 0)
            {
                string sql = "DELETE FROM ProductImages where ProductImageId NOT IN(" + string.Join(",", productImageIds) + ")";
                _context.Database.ExecuteSqlRaw(sql, "Inactive");
            }

        }

        /// <summary>
        /// Copies ProductImageIcon from each product's images onto Product.ImageIcon. The inner
        /// join skips products with no image and leaves their icon untouched. A product with
        /// several images appears once per image, so it ends with the icon of the last pair
        /// enumerated.
        /// </summary>
        public void SetProductsImageIcons()
        {
            try
            {
                var productsWithImages = _context.Products
                           .Join(
                             _context.ProductImages,
                             product => product.ProductId,
                             productImage => productImage.ProductId,
                             (product, productImage) => new { product, productImage }
                           );

                // ToList runs the join query in full before any product is changed; all updates
                // are then saved with one SaveChanges.
                foreach (var item in productsWithImages.ToList())
                {
                    item.product.ImageIcon = item.productImage.ProductImageIcon;
                }

                _context.SaveChanges();

            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Syncs translation rows, then applies every stored translation, not only new ones, to the
        /// entity it names. UpdateObjectName saves after each translation, so there is one
        /// SaveChanges per translation, and an exception from one translation stops the rest and is
        /// logged here.
        /// </summary>
        public async Task SyncInTranslations()
        {
            try
            {
                await SyncIn<TranslationDto, Translation>("Translations", dto => new object[] { dto.TranslationId }, true);

                var translations = _context.Translations.ToList();
                foreach (var translation in translations)
                {
                    UpdateObjectName(translation);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Writes a translation's Name onto the entity chosen by its Category, looked up by the
        /// primary key held in Key. Find checks entities already tracked by the context before
        /// querying the database, and it returns null when no row has that key, in which case
        /// nothing changes. A category not listed here also changes nothing, but SaveChanges still
        /// runs.
        /// </summary>
        public void UpdateObjectName(Translation translation)
        {
            switch (translation.Category)
            {
                case "CauseGroups":
                    // Most categories take an int key, so Key "12" becomes 12 and a null Key
                    // becomes 0. A non-numeric key makes Convert.ToInt32 throw a FormatException,
                    // which is not caught here.
                    var causeGroup = _context.Find<Entities.Entities.CauseGroup>(Convert.ToInt32(translation.Key));
                    if (causeGroup != null)
                    {
                        causeGroup.Name = translation.Name;
                    }

                    break;
                case "Causes":
                    var cause = _context.Find<Entities.Entities.Cause>(Convert.ToInt32(translation.Key));
                    if (cause != null)
                    {
                        cause.Name = translation.Name;
                    }

                    break;
                case "ClusterCategories":
                    var clusterCategory = _context.Find<Entities.Entities.ClusterCategory>(Convert.ToInt32(translation.Key));
                    if (clusterCategory != null)
                    {
                        clusterCategory.Name = translation.Name;
                    }

                    break;
                case "DiscountCauses":
                    var discountCause = _context.Find<Entities.Entities.DiscountCause>(Convert.ToInt32(translation.Key));
                    if (discountCause != null)
                    {
                        discountCause.Name = translation.Name;
                    }
                    break;

                case "Features":
                    var feature = _context.Find<Entities.Entities.Feature>(Convert.ToInt32(translation.Key));
                    if (feature != null)
                    {
                        feature.Name = translation.Name;
                    }
                    break;

                case "FeatureValues":
                    var featureValue = _context.Find<Entities.Entities.FeatureValue>(Convert.ToInt32(translation.Key));
                    if (featureValue != null)
                    {
                        // FeatureValues keep their text in Value rather than Name, so the
                        // translation is written there.
                        featureValue.Value = translation.Name;
                    }
                    break;

                case "FidelityCardTypes":
                    // FidelityCardTypes use a Guid key, so Key must parse as a Guid; the Guid
                    // constructor throws on any other text.
                    var fidelityCardType = _context.Find<Entities.Entities.FidelityCardType>(new Guid(translation.Key));
                    if (fidelityCardType != null)
                    {
                        fidelityCardType.Name = translation.Name;
                    }
                    break;
                case "FidelityRedemptionTypes":
                    var fidelityRedemptionType = _context.Find<Entities.Entities.FidelityRedemptionType>(Convert.ToInt32(translation.Key));
                    if (fidelityRedemptionType != null)
                    {
                        fidelityRedemptionType.Name = translation.Name;
                    }
                    break;

                case "GoodsAppearances":
                    var goodsAppearance = _context.Find<Entities.Entities.GoodsAppearance>(Convert.ToInt32(translation.Key));
                    if (goodsAppearance != null)
                    {
                        goodsAppearance.Name = translation.Name;
                    }
                    break;

                case "ItemTemplates":
                    var itemTemplate = _context.Find<Entities.Entities.ItemTemplate>(Convert.ToInt32(translation.Key));
                    if (itemTemplate != null)
                    {
                        itemTemplate.Name = translation.Name;
                    }
                    break;

                case "Materials":
                    var material = _context.Find<Entities.Entities.Material>(Convert.ToInt32(translation.Key));
                    if (material != null)
                    {
                        material.Name = translation.Name;
                    }
                    break;

                case "PaymentTypes":
                    var paymentType = _context.Find<Entities.Entities.PaymentType>(Convert.ToInt32(translation.Key));
                    if (paymentType != null)
                    {
                        paymentType.Name = translation.Name;
                    }
                    break;


                case "PosPaymentTypes":
                    var posPaymentType = _context.Find<Entities.Entities.PosPaymentType>(Convert.ToInt32(translation.Key));
                    if (posPaymentType != null)
                    {
                        posPaymentType.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes0":
                    var productAttribute0 = _context.Find<Entities.Entities.ProductAttributes0>(Convert.ToInt32(translation.Key));
                    if (productAttribute0 != null)
                    {
                        productAttribute0.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes1":
                    var productAttribute1 = _context.Find<Entities.Entities.ProductAttributes1>(Convert.ToInt32(translation.Key));
                    if (productAttribute1 != null)
                    {
                        productAttribute1.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes2":
                    var productAttribute2 = _context.Find<Entities.Entities.ProductAttributes2>(Convert.ToInt32(translation.Key));
                    if (productAttribute2 != null)
                    {
                        productAttribute2.Name = translation.Name;
                    }
                    break;


                case "ProductAttributes3":
                    var productAttribute3 = _context.Find<Entities.Entities.ProductAttributes3>(Convert.ToInt32(translation.Key));
                    if (productAttribute3 != null)
                    {
                        productAttribute3.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes4":
                    var productAttribute4 = _context.Find<Entities.Entities.ProductAttributes4>(Convert.ToInt32(translation.Key));
                    if (productAttribute4 != null)
                    {
                        productAttribute4.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes5":
                    var productAttribute5 = _context.Find<Entities.Entities.ProductAttributes5>(Convert.ToInt32(translation.Key));
                    if (productAttribute5 != null)
                    {
                        productAttribute5.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes6":
                    var productAttribute6 = _context.Find<Entities.Entities.ProductAttributes6>(Convert.ToInt32(translation.Key));
                    if (productAttribute6 != null)
                    {
                        productAttribute6.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes7":
                    var productAttribute7 = _context.Find<Entities.Entities.ProductAttributes7>(Convert.ToInt32(translation.Key));
                    if (productAttribute7 != null)
                    {
                        productAttribute7.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes8":
                    var productAttribute8 = _context.Find<Entities.Entities.ProductAttributes8>(Convert.ToInt32(translation.Key));
                    if (productAttribute8 != null)
                    {
                        productAttribute8.Name = translation.Name;
                    }
                    break;

                case "ProductAttributes9":
                    var productAttribute9 = _context.Find<Entities.Entities.ProductAttributes9>(Convert.ToInt32(translation.Key));
                    if (productAttribute9 != null)
                    {
                        productAttribute9.Name = translation.Name;
                    }
                    break;

                case "ProductContainerTypes":
                    var productContainerType = _context.Find<Entities.Entities.ProductContainerType>(Convert.ToInt32(translation.Key));
                    if (productContainerType != null)
                    {
                        productContainerType.Name = translation.Name;
                    }
                    break;

                case "ProductFamilies":
                    var productFamily = _context.Find<Entities.Entities.ProductFamily>(Convert.ToInt32(translation.Key));
                    if (productFamily != null)
                    {
                        productFamily.Name = translation.Name;
                    }
                    break;

                case "ProductSubfamilies":
                    var productSubfamily = _context.Find<Entities.Entities.ProductSubfamily>(Convert.ToInt32(translation.Key));
                    if (productSubfamily != null)
                    {
                        productSubfamily.Name = translation.Name;
                    }
                    break;

                case "Products":
                    // Products are looked up with Key as given, as a string, with no conversion.
                    var product = _context.Find<Entities.Entities.Product>(translation.Key);
                    if (product != null)
                    {
                        product.Name = translation.Name;
                    }
                    break;

                case "PromotionTypes":
                    var promotionType = _context.Find<Entities.Entities.PromotionType>(Convert.ToInt32(translation.Key));
                    if (promotionType != null)
                    {
                        promotionType.Name = translation.Name;
                    }
                    break;

                case "ReturnProductReasons":
                    var returnProductReason = _context.Find<Entities.Entities.ReturnProductReason>(Convert.ToInt32(translation.Key));
                    if (returnProductReason != null)
                    {
                        returnProductReason.Name = translation.Name;
                    }
                    break;

                case "Seasons":
                    var season = _context.Find<Entities.Entities.Season>(Convert.ToInt32(translation.Key));
                    if (season != null)
                    {
                        season.Name = translation.Name;
                    }
                    break;
                case "VoucherGenerators":
                    var voucherGenerator = _context.Find<Entities.Entities.VoucherGenerator>(Convert.ToInt32(translation.Key));
                    if (voucherGenerator != null)
                    {
                        voucherGenerator.Name = translation.Name;
                    }
                    break;
            }

            // Saves whatever the matching case changed; SyncInTranslations calls this once per
            // translation.
            _context.SaveChanges();
        }
    }
}
