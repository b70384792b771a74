// Stand-in for Microsoft.Phone.Tasks.MarketplaceDetailTask and MarketplaceReviewTask (Microsoft.Phone.dll): Show prints the store page.
namespace Microsoft.Phone.Tasks
{
    public sealed class MarketplaceDetailTask
    {
        /// <summary>The product id; null means this app.</summary>
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            PhoneOutput.Write("marketplace detail: " + (ContentIdentifier ?? "this app"));
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneOutput.Write("marketplace review: this app");
        }
    }
}
