/*
 * Holds one party's data: company or person details, address, Att line and party number.
 */
namespace EasyBinder
{
    internal class Party
    {
        public bool IsCompany { get; set; }

        public string CompanyName { get; set; }

        public string CompanyNo { get; set; }

        public string PersonFullName { get; set; }

        public string Address { get; set; }

        public string Att { get; set; }

        public int PartyNo { get; set; }
    }
}
