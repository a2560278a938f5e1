/*
 * Entity that, after base initialisation on either init path, replaces its inventory slots with
 * one stack holding a single bare-hand item.
 */
using System.CodeDom;
using UnityEngine;

public class EntityGenericSDX : EntityAlive
{
        public override void Init(int _entityClass)
        {
            base.Init(_entityClass);
            inventory.SetSlots(new ItemStack[] { new ItemStack(inventory.GetBareHandItemValue(), 1) });
        }

        public override void InitFromPrefab(int _entityClass)
        {
            base.InitFromPrefab(_entityClass);
            inventory.SetSlots(new ItemStack[] { new ItemStack(inventory.GetBareHandItemValue(), 1) });
        }
}
