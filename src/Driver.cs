/*
 * Holds plain data shapes for drivers and ads. Driver is a flat record with typed values.
 * ApiDriver mirrors a JSON payload in which rating and lead counts may be absent and the creation
 * time stays a string. ApiResponse wraps a list of ApiDriver under "data". AdModel and
 * CompanyAdsModel each carry one ad string.
 */
namespace RalvaNix
{
    public class Driver
    {
        public int PartnerId { get; set; }
        public string Name { get; set; }
        public double Rating { get; set; }
        public string Location { get; set; }
        public string ImageName { get; set; }
        public string LicenseType { get; set; }
        public string ContactNumber { get; set; }
        public int LeadCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    // API response models
    public class ApiDriver
    {
        public int PartnerId { get; set; }
        public string PartnerName { get; set; }
        /// <summary>
        /// Nullable so a missing or null rating in the payload stays distinguishable from zero.
        /// </summary>
        public double? Ratings { get; set; }
        public string District { get; set; }
        public string Area { get; set; }
        public string ImageName { get; set; }
        public string LicenseType { get; set; }
        public string contactNumber { get; set; }
        /// <summary>
        /// Two separate optional lead-count fields exist, and either may be null independently.
        /// </summary>
        public int? LeadCount { get; set; }
        public int? NumberOfLeads { get; set; }
        public string createdAt { get; set; }
    }
    public class ApiResponse
    {
        public List<ApiDriver> data { get; set; }
    }

    // Mobile Ad 
    public class AdModel
    {
        public string mobileAd { get; set; }
    }
    public class CompanyAdsModel
    {
        public string mobileAdLink { get; set; }
    }
}
