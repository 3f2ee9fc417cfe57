/*
 * Immutable description of a bonus reward: its type, a quantity and an optional Id.
 */
using System;

namespace Unicorn.Scenes.HiddenObject
{
    public struct BonusItem
    {
        public enum Type
        { 
            Xp = 0,
            SoftCurrency = 1, 
            PotionIngredient = 2
        }

        /// <summary>
        /// A default-constructed struct skips this check and reads as Xp with quantity 0 and a null
        /// Id.
        /// </summary>
        public BonusItem(Type type, int quantity, string id = null)
        {
            TypeId = type;
            Quantity = quantity;
            Id = id;

            // Only a null Id is rejected, and it throws ArgumentException; an empty Id passes.
            if (type == Type.PotionIngredient && id == null)
            {
                throw new ArgumentException("Potion ingredients must specify an ID!");
            }
        }

        public Type TypeId { get; private set; }

        public string Id { get; private set; }

        public int Quantity { get; private set; }
    }
}
