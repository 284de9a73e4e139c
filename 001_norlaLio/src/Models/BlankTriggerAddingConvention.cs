/*
 * Runs while the EF Core model is being finalized and gives every entity type mapped to a table a
 * convention-level trigger named after that table, unless a trigger is already declared for it. It
 * then does the same for each extra table the entity is split into. Example: an entity on table
 * "AdrOrte" with no trigger gets "AdrOrte_Trigger".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq;

#pragma warning disable EF1001 // Internal EF Core API usage.

namespace norlaLio.Models;

public class BlankTriggerAddingConvention : IModelFinalizingConvention
{
    public virtual void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
    {
        foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
        {
            // Null when the entity type is not mapped to a table, for example a view-only or
            // unmapped type; such types get no main-table trigger.
            var table = StoreObjectIdentifier.Create(entityType, StoreObjectType.Table);
            // Derived types under table-per-hierarchy share their base type's table, so only the
            // root adds that table's trigger and duplicates are avoided.
            if (table != null
                && entityType.GetDeclaredTriggers().All(t => t.GetDatabaseName(table.Value) == null)
                && (entityType.BaseType == null
                    || entityType.GetMappingStrategy() != RelationalAnnotationNames.TphMappingStrategy))
            {
                // fromDataAnnotation false registers the trigger at convention level, so explicit
                // configuration of the same entity takes precedence over it.
                entityType.Builder.HasTrigger(table.Value.Name + "_Trigger", fromDataAnnotation: false);
            }

            foreach (var fragment in entityType.GetMappingFragments(StoreObjectType.Table))
            {
                // Each entity-splitting fragment is a separate table, so the main-table trigger
                // added above never satisfies this check.
                if (entityType.GetDeclaredTriggers().All(t => t.GetDatabaseName(fragment.StoreObject) == null))
                {
                    entityType.Builder.HasTrigger(fragment.StoreObject.Name + "_Trigger", fromDataAnnotation: false);
                }
            }
        }
    }
}
