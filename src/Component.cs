/*
 * Holds one component line's number, description, quantities and prices as plain settable
 * properties, with no logic or validation.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    public class Component
    {
        public string number { get; set; }
        public string description { get; set; }
        public decimal quantity { get; set; }
        public decimal qtyToShip { get; set; }
        public decimal outstandingQuantity { get; set; }
        public decimal unitPrice { get; set; }
        public decimal lineAmount { get; set; }
    }
}
