// A small working replacement for S1API, written from the mod's calls: its kinds (days, regions, drugs, standards, effect properties), named as the game names them.
namespace S1API.GameTime
{
    public enum Day { Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }
}

namespace S1API.Map
{
    public enum Region { Westville }
}

namespace S1API.Products
{
    public enum DrugType { Marijuana, Methamphetamine, Cocaine }
}

namespace S1API.Economy
{
    public enum CustomerStandard { Low, Moderate, High }
}

namespace S1API.Properties.Interfaces
{
    public abstract class PropertyBase
    {
        public abstract string ID { get; }
    }
}

namespace S1API.Properties
{
    // The product effects; a customer's preferred properties are kept by ID in the game's customer data.
    public sealed class Property : Interfaces.PropertyBase
    {
        private Property(string id) { ID = id; }
        public override string ID { get; }

        public static readonly Property BrightEyed = new Property("brighteyed");
        public static readonly Property Calming = new Property("calming");
        public static readonly Property Electrifying = new Property("electrifying");
        public static readonly Property Energizing = new Property("energizing");
        public static readonly Property Euphoric = new Property("euphoric");
        public static readonly Property Focused = new Property("focused");
        public static readonly Property Munchies = new Property("munchies");
        public static readonly Property Refreshing = new Property("refreshing");
        public static readonly Property Sedating = new Property("sedating");
        public static readonly Property Sneaky = new Property("sneaky");
        public static readonly Property ThoughtProvoking = new Property("thoughtprovoking");
        public static readonly Property TropicThunder = new Property("tropicthunder");
    }
}
