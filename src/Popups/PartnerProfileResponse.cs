/*
 * Plain data shapes for a partner profile: an envelope with a success flag wrapping one record of
 * name, location, experience, license and contact fields.
 */
namespace RalvaNix.Popups
{
    public class PartnerProfileResponse
    {
        public int partner_Id { get; set; }
        public string imageName { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string district { get; set; }
        public string area { get; set; }
        public string experience { get; set; }
        public string licenseType { get; set; }
        public string contactNumber { get; set; }
    }

    /// <summary>
    /// Nothing here ties data being set to success being true.
    /// </summary>
    public class PartnerProfileApiResponse
    {
        public bool success { get; set; }
        public PartnerProfileResponse data { get; set; }
    }
}
