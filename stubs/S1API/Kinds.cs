// A small working replacement for S1API, written from the mod's calls: its kinds (days, regions, drugs, standards, effect properties), named as the game names them.
namespace S1API.GameTime
{
    public enum Day { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }
}

namespace S1API.Map
{
    public enum Region { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }
}

namespace S1API.Products
{
    public enum DrugType { Marijuana, Methamphetamine, Cocaine, MDMA, Shrooms, Heroin }
}

namespace S1API.Economy
{
    public enum CustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }
}

namespace S1API.Properties.Interfaces
{
    public abstract class PropertyBase
    {
        public abstract string ID { get; }
        public abstract string Name { get; }
        public override string ToString() => Name;
    }
}

namespace S1API.Properties
{
    // The product effects; a customer's preferred properties are kept by ID in the game's customer data.
    public sealed class Property : Interfaces.PropertyBase
    {
        private Property(string id, string name) { ID = id; Name = name; }
        public override string ID { get; }
        public override string Name { get; }

        public static readonly Property BrightEyed = new Property("brighteyed", "Bright-Eyed");
        public static readonly Property Calming = new Property("calming", "Calming");
        public static readonly Property Electrifying = new Property("electrifying", "Electrifying");
        public static readonly Property Energizing = new Property("energizing", "Energizing");
        public static readonly Property Euphoric = new Property("euphoric", "Euphoric");
        public static readonly Property Focused = new Property("focused", "Focused");
        public static readonly Property Munchies = new Property("munchies", "Munchies");
        public static readonly Property Refreshing = new Property("refreshing", "Refreshing");
        public static readonly Property Sedating = new Property("sedating", "Sedating");
        public static readonly Property Sneaky = new Property("sneaky", "Sneaky");
        public static readonly Property ThoughtProvoking = new Property("thoughtprovoking", "Thought-Provoking");
        public static readonly Property TropicThunder = new Property("tropicthunder", "Tropic Thunder");
    }
}
