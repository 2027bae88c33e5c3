// Stand-in for com.softwarekey.Client.Licensing.Customer: a licence's customer.
namespace com.softwarekey.Client.Licensing
{
    public class Customer
    {
        public int CustomerID { get; }
        public string CompanyName { get; }
    }
}
