/*
 * Hands out a stored sample object whose runtime type exactly equals the requested type, picking
 * one at random when several match, and wraps it with its flag in a PreMadeObjectResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using WCFRestHelpGenerator.Extensions;

namespace WCFRestHelpGenerator.Generator
{
    public class PremadeObjectFinder : IPreMadeObjectFinder
    {
        private Random Rand { get; } = new Random();

        public PreMadeObjectResult FindInstanceIfAvailable(Type type)
        {
            // Because GetType must be equal, an object of a derived type does not match its base
            // type.
            var availableObjects = PreMadeObjects.Where(x => x.Item2.GetType() == type).ToList();

            if (availableObjects.Count == 0)
            {
                return PreMadeObjectResult.NotFoundResult;
            }

            if (availableObjects.Count == 1)
            {
                return new PreMadeObjectResult(availableObjects.Single().Item1, availableObjects.Single().Item2);
            }


            // Next(count) returns a value from 0 to count-1, always a valid index.
            var selected = Rand.Next(availableObjects.Count);
            return new PreMadeObjectResult(availableObjects[selected].Item1, availableObjects[selected].Item2);
        }

        public List<Tuple<bool, object>> PreMadeObjects { get; } = new List<Tuple<bool, object>>();
    }
}
