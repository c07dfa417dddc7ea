/*
 * Checks that the help generator turns a WCF service contract into an HTML page, with each
 * operation's verb, URI template, full URL, description and JSON request/response examples, and
 * that ExampleObjectCreator builds example objects for awkward types. Run wires a serializer, a
 * PremadeObjectFinder and an HtmlBuilder into HelpGenerator. The other tests call
 * ExampleObjectCreator directly with a finder that may hold premade objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using WCFRestHelpGenerator.Generator;
using Xunit;

namespace WCFRestHelpGenerator.Tests
{
    /// <summary>
    /// A data contract with a dictionary member, so the examples must hold dictionary entries.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public Dictionary<string, int> Stock { get; set; }
    }

    /// <summary>
    /// Each member covers one creator case: a self reference, an array, an untyped ArrayList,
    /// struct keys, a read-only collection and a public field.
    /// </summary>
    public class Node
    {
        public Node Parent { get; set; }
        public double[] Values { get; set; }
        public ArrayList Untyped { get; set; }
        public Dictionary<Guid, int> ById { get; set; }
        public ReadOnlyCollection<int> Fixed { get; set; }
        public List<int> Ids;
    }

    [ServiceContract]
    public interface IShop
    {
        [OperationContract, WebGet(UriTemplate = "/items/{id}"), Description("Gets **one** item")]
        Item GetItem(string id);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "/items"), Description("Adds an item")]
        void AddItem(Item item);
    }

    public class HelpGeneratorTests
    {
        /// <summary>
        /// Runs the whole pipeline on IShop and returns the HTML page as a string.
        /// </summary>
        static string Run(ISerializer serializer) =>
            new HelpGenerator(serializer, new PremadeObjectFinder(), new HtmlBuilder())
                .Run(typeof(IShop), new HelpGeneratorOptions { ServiceName = "Shop", ServiceFullUrl = "http://127.0.0.1:8080/shop" });

        [Fact]
        public void PageHoldsEveryOperationWithVerbUriDescriptionAndExamples()
        {
            var html = Run(new DotNetJSONSerializer());
            Assert.Contains("Http method: GET", html);
            Assert.Contains("Http method: POST", html);
            Assert.Contains(">/items/{id}<", html);
            Assert.Contains(">/items<", html);
            Assert.Contains("Uri: http://127.0.0.1:8080/shop/items/{id}", html);
            // The ** in the Description attribute is expected to become a strong element.
            Assert.Contains("Gets <strong>one</strong> item", html);
            Assert.Contains("Adds an item", html);
            Assert.Contains("Example request Uri: /items/", html);
            Assert.Contains("Response JSON body example", html);
            Assert.Contains("Request JSON body example", html);
            Assert.Contains("\"Stock\"", html);
            // The Stock dictionary is expected to appear in the example JSON as entries with a Key
            // field.
            Assert.Contains("\"Key\"", html);
        }

        [Fact]
        public void DictionaryExampleGetsTwoFilledEntries()
        {
            var dict = (Dictionary<string, Item>)new ExampleObjectCreator(new PremadeObjectFinder())
                .CreateInstanceOfType(typeof(Dictionary<string, Item>));
            Assert.Equal(2, dict.Count);
            // Each generated Item also gets two Stock entries, so entries are filled recursively.
            Assert.All(dict.Values, x => Assert.Equal(2, x.Stock.Count));
        }

        [Fact]
        public void ExamplesOfSelfReferencesArraysUntypedCollectionsStructKeysAndUnsetMembersAreMade()
        {
            var node = (Node)new ExampleObjectCreator(new PremadeObjectFinder()).CreateInstanceOfType(typeof(Node));
            // The self reference is filled one level deep and then left null.
            Assert.Null(node.Parent.Parent);
            Assert.Equal(2, node.Values.Length);
            Assert.Empty(node.Untyped);
            // Example keys for Guid are all Guid.Empty, so only one entry fits.
            Assert.Equal(Guid.Empty, Assert.Single(node.ById).Key);
            Assert.Null(node.Fixed);
            // The read-only collection property and the public field are both expected to stay
            // null.
            Assert.Null(node.Ids);
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, 2)]
        public void PremadeObjectIsUsedAndFilledOnlyWhenNotFinal(bool isFinal, int? stockCount)
        {
            var finder = new PremadeObjectFinder();
            finder.PreMadeObjects.Add(System.Tuple.Create<bool, object>(isFinal, new Item { Name = "fixed" }));
            var item = (Item)new ExampleObjectCreator(finder).CreateInstanceOfType(typeof(Item));
            Assert.Equal("fixed", item.Name);
            Assert.Equal(stockCount, item.Stock?.Count);
        }
    }
}
