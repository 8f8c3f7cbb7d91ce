/*
 * Reads and deletes recipes in an SQLite table and reports the outcome as an enum code. Each
 * public method opens its own connection through Open, builds parameterised commands through
 * CreateCommand, and disposes both before returning, so no connection is shared between calls.
 * DeleteRecipe reads IsTemporary again from the store instead of using the flag on the Recipe
 * passed in, and deletes only rows whose flag is nonzero.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Selmevex.Core.Component.Automation.Implementation.Documents;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    /// <summary>
    /// A recipe in the recipe store; a temporary one is deleted once its run is over.
    /// </summary>
    public class Recipe
    {
        public Guid Id { get; set; }
        public string Contents { get; set; }
        public bool IsTemporary { get; set; }
    }
}

namespace Selmevex.Core.Component.WebService.Implementation.Connectors
{
    public enum EMessagingFailureCode
    {
        Success,
        RecipeNotFound,
        RecipeIsInUse,
    }

    /// <summary>
    /// The recipe store: an SQLite database made from RecipeStore.sql.
    /// </summary>
    public class AutomationService
    {
        private readonly string dbConnectionString;

        public AutomationService(string dbConnectionString)
        {
            this.dbConnectionString = dbConnectionString;
        }

        public EMessagingFailureCode GetRecipeById(Guid recipeId, out Recipe recipe)
        {
            // An out parameter must be assigned on every path, so the not-found return hands back
            // null.
            recipe = null;
            using (var connection = Open())
            using (var command = CreateCommand(connection, "SELECT Contents, IsTemporary FROM Recipe WHERE Id = @id", recipeId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return EMessagingFailureCode.RecipeNotFound;
                // The flag is read as a 64-bit integer and any nonzero value counts as temporary;
                // a stored 1 gives true.
                recipe = new Recipe { Id = recipeId, Contents = reader.GetString(0), IsTemporary = reader.GetInt64(1) != 0 };
                return EMessagingFailureCode.Success;
            }
        }

        /// <summary>
        /// Deletes the stored recipe if it is temporary; one that is not is in use by others.
        /// </summary>
        public EMessagingFailureCode DeleteRecipe(Recipe recipe)
        {
            using (var connection = Open())
            {
                object isTemporary;
                using (var command = CreateCommand(connection, "SELECT IsTemporary FROM Recipe WHERE Id = @id", recipe.Id))
                    isTemporary = command.ExecuteScalar();
                // ExecuteScalar returns null when no row matches the id.
                if (isTemporary == null)
                    return EMessagingFailureCode.RecipeNotFound;
                // Convert.ToInt64 accepts whichever numeric type the provider returns; 0 marks a
                // recipe that must not be deleted.
                if (Convert.ToInt64(isTemporary) == 0)
                    return EMessagingFailureCode.RecipeIsInUse;
                using (var command = CreateCommand(connection, "DELETE FROM Recipe WHERE Id = @id", recipe.Id))
                    command.ExecuteNonQuery();
                return EMessagingFailureCode.Success;
            }
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(dbConnectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, Guid recipeId)
        {
            var command = new SqliteCommand(sql, connection);
            // The id is bound as the Guid's string form, so the Id column is matched as text
            // against that form.
            command.Parameters.AddWithValue("@id", recipeId.ToString());
            return command;
        }
    }
}
