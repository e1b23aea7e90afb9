using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using net.syreRa.Helper;
using net.syreRa.Models.Database;
using net.syreRa.Models.FilterCondition;
using net.syreRa.Models.Request;
using net.syreRa.WebApi;
using net.syreRa.WebApi.FrameworkExtensions;
using Xunit;

namespace Backend.Tests
{
    public class ItemRow
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public decimal PRICE { get; set; }
        public int CATEGORY_ID { get; set; }
    }

    public class TestDbContext(DbContextOptions<TestDbContext> options) : DbContext(options)
    {
        public DbSet<ItemRow> Items => Set<ItemRow>();

        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<ItemRow>().ToTable("test_item").HasKey(i => i.ID);
    }

    /// <summary>连接串来自 appsettings.json 的 ConnectionStrings:Default（可用环境变量覆盖）</summary>
    public sealed class DatabaseFixture : IDisposable
    {
        public ServiceProvider Provider { get; }

        public DatabaseFixture()
        {
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
            Provider = new ServiceCollection().SetupDatabase<TestDbContext>(configuration, "ConnectionStrings", "Default").BuildServiceProvider();
            using var scope = Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TestDbContext>().Database;
            db.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "permission.sql")));
            db.ExecuteSqlRaw("""
                DROP TABLE IF EXISTS test_item, test_category;
                CREATE TABLE test_item (ID INT PRIMARY KEY, NAME VARCHAR(50), PRICE DECIMAL(10,2), CATEGORY_ID INT);
                CREATE TABLE test_category (C_ID INT PRIMARY KEY, C_NAME VARCHAR(50));
                INSERT INTO test_item VALUES (1,'apple',3.5,1),(2,'apricot',8,1),(3,'banana',2,2),(4,'cherry',12,2),(5,'avocado',5,3);
                INSERT INTO test_category VALUES (1,'fruit-a'),(2,'fruit-b'),(3,'other');
                DELETE FROM sys_module; DELETE FROM sys_permission; DELETE FROM user_role; DELETE FROM role_permission;
                INSERT INTO sys_module VALUES (1,'Order','List'),(2,'Order','Delete');
                INSERT INTO sys_permission VALUES (1,'A');
                INSERT INTO user_role VALUES (10,100),(11,101);
                INSERT INTO role_permission VALUES (100,1,1),(101,2,1);
                """);
        }

        public void Dispose() => Provider.Dispose();
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }

    [Collection("database")]
    public class DatabaseTests(DatabaseFixture fixture)
    {
        [Fact]
        public async Task TableQueryReturnsTheRightRows()
        {
            using var scope = fixture.Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TestDbContext>();
            TableQuery Query() => TableQuery.Create("test_item", "i").Join("test_category", "c", "c.C_ID = i.CATEGORY_ID")
                .WhereLike("i.NAME", "a%").WhereIn("i.CATEGORY_ID", new[] { 1, 3 }).WhereBetween("i.PRICE", 3, 8);

            Assert.Equal(3, await Query().CountAsync(db.Database, "i.ID"));
            Assert.Equal([1, 2, 5], (await Query().FromQuery(db.Items).ToListAsync()).Select(i => i.ID).Order());
            Assert.Equal([1, 2], Query().Where("c.C_NAME", "fruit-a").Query(db.Items, ["i.ID", "i.NAME", "i.PRICE", "i.CATEGORY_ID"]).Select(i => i.ID).AsEnumerable().Order());
            Assert.Equal([2], (await Query().GetListAsync(db.Items, i => i.ID, new SearchRequest { Page = 2, PageSize = 1 })).Select(i => i.ID));
            Assert.Equal([2, 5], (await Query().GetListAsync(db.Items, ["i.ID", "i.NAME", "i.PRICE", "i.CATEGORY_ID"], i => i.PRICE, new SearchRequest { PageSize = 2 })).Select(i => i.ID));
            Assert.Single(await TableQuery.Create("test_item", "i").Where("i.CATEGORY_ID", 2).Limit(1).FromQuery(db.Items).ToListAsync());
            Assert.Equal(["cherry"], await TableQuery.Create("test_item", "i").Join("test_category", "c", "c.C_ID = i.CATEGORY_ID").OrderByDescending("i.PRICE").Limit(1).FromQuery(db.Items).Select(i => i.NAME).ToListAsync());
        }

        [Fact]
        public async Task CallerConditionsFilterRows()
        {
            Factory.Add(new Condition("db.name", "i.NAME"));
            Factory.Add(new Condition("db.price", "i.PRICE"));
            using var scope = fixture.Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TestDbContext>();
            async Task<int[]> Filter(ConditionRange range, params ConditionItem[] items)
            {
                var (_, where, parameters) = Factory.BuilderSql(new ConditionItem { Range = range, Conditions = [.. items] }, []);
                var query = TableQuery.Create("test_item", "i").Where(where);
                foreach (var parameter in parameters) query.AddParameter(parameter);
                return [.. (await query.FromQuery(db.Items).ToListAsync()).Select(i => i.ID).Order()];
            }

            Assert.Equal(new[] { 3 }, await Filter(ConditionRange.All, new() { Field = "db.name", Operator = "()", Result = "an" }, new() { Field = "db.price", Operator = "<=", Result = 2 }));
            Assert.Equal(new[] { 1, 3, 4 }, await Filter(ConditionRange.Any, new() { Field = "db.name", Operator = "{}", Result = "apple,cherry" }, new() { Field = "db.price", Operator = "<", Result = 3 }));
            Assert.Equal(new[] { 2, 5 }, await Filter(ConditionRange.All, new() { Field = "db.name", Operator = "^=", Result = "a" }, new() { Field = "db.name", Operator = "!=", Result = "apple" }));
        }

        [Fact]
        public void UserPermissionsFromTheTables()
        {
            using var scope = fixture.Provider.CreateScope();
            var connection = scope.ServiceProvider.GetRequiredService<TestDbContext>().Database.GetDbConnection();
            connection.Open();
            int GetCount(string sql, MySqlParameter[] parameters)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                var count = Convert.ToInt32(command.ExecuteScalar());
                command.Parameters.Clear();
                return count;
            }

            Assert.True(AuthorizationHandler.CheckUserPermission(GetCount, 99, "Unlisted", "Any"));
            Assert.True(AuthorizationHandler.CheckUserPermission(GetCount, 10, "Order", "List"));
            Assert.False(AuthorizationHandler.CheckUserPermission(GetCount, 11, "Order", "List"));
            Assert.False(AuthorizationHandler.CheckUserPermission(GetCount, 10, "Order", "List", "B"));
            Assert.False(AuthorizationHandler.CheckUserPermission(GetCount, 10, "", "List"));
            var handler = new AuthorizationHandler.CheckUserPermissionHandler(GetCount);
            Assert.True(handler.CheckUserPermission(11, "Order", "Delete"));
            Assert.False(handler.CheckUserPermission(10, "Order", "Delete"));
        }
    }
}
