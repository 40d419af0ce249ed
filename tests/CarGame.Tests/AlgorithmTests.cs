/*
 * Tests four small parts of the game on their own, with no shared state between tests: a
 * least-recently-used cache whose indexes load items on a miss, overriding and clearing cached
 * items, polygon triangulation in either winding, and the filter applied to each typed character.
 * Each test builds its subject directly and checks it through public calls only.
 */
using System;
using System.Collections.Generic;
using CarGame.Level;
using Platform.Utility;
using UnityEngine;
using Xunit;

namespace CarGame.Tests
{
    public class AlgorithmTests
    {
        /// <summary>
        /// Minimal cached record: Key is what the index looks items up by, and Version shows
        /// whether a lookup returned the same instance or a newly loaded one.
        /// </summary>
        private class Item
        {
            public string Key;
            public int Version;
        }

        [Fact]
        public void CacheLoadsMissingItemsAndDropsTheLeastRecentlyUsed()
        {
            var loads = new List<string>();
            // The cache holds two items, as the trace below shows.
            var cache = new LRUCache<Item>(2, TimeSpan.Zero, TimeSpan.FromHours(1));
            // The loader runs only on a miss and records each key it loads, so the loads list
            // counts the misses.
            var index = cache.AddIndex("key", item => item.Key, key => { loads.Add(key); return new Item { Key = key }; });

            var a = index["a"];
            // Assert.Same shows that a hit returns the cached instance and does not run the loader
            // again.
            Assert.Same(a, index["a"]);
            Assert.Equal("b", index["b"].Key);
            // Touching "a" here makes "b" the least recently used entry, so loading "c" evicts "b"
            // and keeps "a".
            Assert.Same(a, index["a"]);
            Assert.Equal("c", index["c"].Key);
            Assert.Same(a, index["a"]);
            Assert.Equal("b", index["b"].Key);

            // Trace: a loads, a hits, b loads, a hits, c evicts b, a hits, and b loads again after
            // evicting c, which gives four loads.
            Assert.Equal(new[] { "a", "b", "c", "b" }, loads);
        }

        [Fact]
        public void OverriddenItemReplacesTheCachedOne()
        {
            var cache = new LRUCache<Item>(30, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
            // The loader never sets Version, so every loaded item starts at 0.
            var index = cache.AddIndex("key", item => item.Key, key => new Item { Key = key });
            index["me"].Version = 1;

            // Overriding replaces the cached entry for "me" with a different instance, and the
            // next lookup returns it without calling the loader.
            index.OverrideItem(new Item { Key = "me", Version = 2 });
            Assert.Equal(2, index["me"].Version);

            // Clearing drops every entry, so the next lookup runs the loader again and returns a
            // new item whose Version is 0.
            cache.Clear();
            Assert.Equal(0, index["me"].Version);
        }

        /// <summary>
        /// Adds up unsigned triangle areas, each half the absolute cross product of two edges, so
        /// the total does not depend on winding. For example, (0,0), (2,0), (0,1) gives |2*1 - 0*0|
        /// / 2 = 1.
        /// </summary>
        private static float Area(Vector2[] points, int[] triangles)
        {
            float area = 0;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector2 a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
                area += Math.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) / 2;
            }
            return area;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConcavePolygonIsCoveredByTrianglesInEitherWinding(bool reversed)
        {
            // An L shape of area 3.
            var points = new[] { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
            // The points are listed counterclockwise, so reversing them checks the clockwise case
            // too.
            if (reversed) Array.Reverse(points);

            var triangles = new Triangulator(points).Triangulate();

            // A simple polygon with n vertices splits into n - 2 triangles: 6 points give 4
            // triangles, or 12 indices.
            Assert.Equal(3 * (points.Length - 2), triangles.Length);
            // The triangle areas must add up to the L's area of 3, to four decimal places.
            Assert.Equal(3f, Area(points, triangles), 4);
        }

        [Theory]
        [InlineData('a', 'a')]
        [InlineData('\u00e5', '\u00e5')]
        [InlineData('\u2019', '\'')]
        [InlineData('\u201C', '"')]
        [InlineData('\n', '\0')]
        [InlineData('\uD83D', '\0')]
        public void TypedCharactersAreKeptReplacedOrRejected(char typed, char kept)
        {
            // Validate returns the character itself, a plain ASCII replacement for typographic
            // quotes, or '\0' to reject it: here a newline and a lone high surrogate are rejected.
            Assert.Equal(kept, UserInputSanitizer.Validate(typed));
        }
    }
}
