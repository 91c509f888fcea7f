/*
 * Tests the storage library without the storage service. It covers a repository generated from an
 * interface over an in-memory context, how entity types resolve to set names, and reading a
 * configuration section.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using JalneBex.Storage.DataServicesUtils;
using JalneBex.Storage.Repository;
using JalneBex.Storage.StorageConfiguration;
using JalneBex.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    public class Customer
    {
        [Key]
        public string Code { get; set; }
        public string Name { get; set; }
    }

    [System.ComponentModel.DataAnnotations.Schema.Table("orders")]
    public class Order
    {
        public int OrderId { get; set; }
    }

    public interface ICustomerRepository
    {
        IDbSet<Customer> Customers { get; }
        int SaveChanges();
    }

    public class StorageLibraryTests
    {
        [Fact]
        public void GeneratedRepositoryOverInMemoryContextAddsFindsAndQueries()
        {
            // The repository class is generated at run time from ICustomerRepository and backed by
            // an InMemoryDbContext.
            var repository = RepositoryGenerator.CreateInstance<ICustomerRepository>(typeof(InMemoryDbContext));

            repository.Customers.Add(new Customer { Code = "a", Name = "Ann" });
            repository.Customers.Add(new Customer { Code = "b", Name = "Bob" });
            repository.SaveChanges();

            Assert.Equal("Bob", repository.Customers.Find("b").Name);
            Assert.Null(repository.Customers.Find("c"));
            Assert.Equal(new[] { "a" }, repository.Customers.Where(c => c.Name.StartsWith("A")).Select(c => c.Code).ToArray());
            // Removing an entity that the set does not hold throws rather than being ignored.
            Assert.Throws<InvalidOperationException>(() => repository.Customers.Remove(new Customer { Code = "z" }));
        }

        [Fact]
        public void SetNamesComeFromConfigurationThenTableAttributeThenTypeName()
        {
            // The test name gives the order: a configured name, then a Table attribute, then the
            // type name. Customer resolves to "Clients" with no attribute of its own; Order takes
            // its Table attribute; the test class falls back to its own name.
            Assert.Equal("Clients", EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(Customer)));
            Assert.Equal("orders", EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(Order)));
            Assert.Equal("StorageLibraryTests", EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(StorageLibraryTests)));
        }

        [Fact]
        public void ConfigurationManagerReadsSectionAndResolvesConnectionPlaceholder()
        {
            var section = DefaultConfigurationManager.Default.GetSection<LorrafenStorageConfiguration>(LorrafenStorageConfiguration.DefaultSectionName);

            // The section's connection value comes back resolved to its final text.
            Assert.Equal("Data Source=partitions", section.PartitionMapConnection);
            // An app setting that does not exist yields null, not an exception.
            Assert.Null(DefaultConfigurationManager.Default.GetAppSetting("missing"));
        }
    }
}
