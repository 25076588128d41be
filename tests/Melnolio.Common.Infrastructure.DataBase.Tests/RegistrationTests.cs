/*
 * Checks AddApplicationDbContext, which wires the context, its interceptors and IBaseDbContext
 * into the service collection. It also checks how the connection string is chosen. A connection
 * string named after the context wins, and "DbContext" is the fallback. Registration throws
 * ArgumentNullException when neither is set, or when the context's name gives no schema.
 */
using Melnolio.Common.Application.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Melnolio.Common.Infrastructure.DataBase.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public async Task AddApplicationDbContext_uses_the_named_connection_string_and_registers_interceptors_and_unit_of_work()
        {
            var services = new ServiceCollection().AddLogging();
            // Both names are configured, and the context-named connection string wins, so the
            // database is "shop".
            services.AddApplicationDbContext<ShopDbContext>(TestDb.Configuration(
                ("DbContext", "Host=localhost;Database=fallback"), ("ShopDbContext", "Host=localhost;Database=shop")),
                (_, builder) => TestDb.IgnoreManyProviders(builder));
            await using var provider = services.BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();

            var context = scope.ServiceProvider.GetRequiredService<ShopDbContext>();
            Assert.Equal("shop", context.Database.GetDbConnection().Database);
            // IBaseDbContext resolves to the same instance as the context within a scope.
            Assert.Same(context, scope.ServiceProvider.GetRequiredService<IBaseDbContext>());
            // The interceptors are read back from the context's own options.
            var interceptors = context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()!.Interceptors!;
            Assert.Contains(interceptors, i => i is SelectForUpdateCommandInterceptor);
            Assert.Contains(interceptors, i => i is EntityVersioningInterceptor);
        }

        [Fact]
        public void Connection_string_falls_back_to_DbContext_and_missing_or_schemaless_contexts_throw()
        {
            // With only "DbContext" configured, that value is used.
            Assert.Equal("fallback", TestDb.Configuration(("DbContext", "fallback")).GetConnectionStringForDbContext<ShopDbContext>());
            Assert.Equal("shop", TestDb.Configuration(("DbContext", "fallback"), ("ShopDbContext", "shop")).GetConnectionStringForDbContext<ShopDbContext>());

            // With no connection string at all, registration throws, and the message names the
            // context.
            var missing = Assert.Throws<ArgumentNullException>(() =>
                new ServiceCollection().AddApplicationDbContext<ShopDbContext>(TestDb.Configuration()));
            Assert.Contains("ShopDbContext", missing.Message);
            var schemaless = Assert.Throws<ArgumentNullException>(() =>
                new ServiceCollection().AddApplicationDbContext<Empty.DbContext>(TestDb.Configuration(("DbContext", "Host=localhost"))));
            // The message for a context with no schema contains "scheme".
            Assert.Contains("scheme", schemaless.Message);
        }
    }
}

namespace Melnolio.Common.Infrastructure.DataBase.Tests.Empty
{
    /// <summary>
    /// A context whose name leaves no schema.
    /// </summary>
    public class DbContext(DbContextOptions<DbContext> options) : BaseDbContext<DbContext>(options)
    {
        /// <summary>
        /// The model is left empty. Registration fails before the model is ever built.
        /// </summary>
        protected override void OnDbContextModelCreating(ModelBuilder modelBuilder)
        {
        }
    }
}
