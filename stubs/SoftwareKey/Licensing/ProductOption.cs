// Stand-in for com.softwarekey.Client.Licensing.ProductOption: a licence's product option.
namespace com.softwarekey.Client.Licensing
{
    public class ProductOption
    {
        public int ProdOptionID { get; }
    }
}
