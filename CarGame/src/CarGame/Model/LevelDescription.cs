/*
 * Describes a level by id, name and scenery name.
 */
namespace CarGame.Model
{
	public struct LevelDescription
	{
        public string Id;
        public string Name;
        public string Scenery;

        public static readonly LevelDescription None = new LevelDescription(string.Empty, string.Empty, string.Empty);

		public LevelDescription(string id, string name, string scenery)
		{
            Id = id;
            Name = name;
            Scenery = scenery;
		}

		/// <summary>
		/// Equality looks only at Id, so entries with the same Id but different Name or Scenery
		/// compare equal; GetHashCode agrees, hashing Id alone.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (obj.GetType() != typeof(LevelDescription)) return false;
            var other = (LevelDescription)obj;
			if (Id == null) return other.Id == null;
			return Id.Equals(other.Id);
		}

		public override int GetHashCode()
		{
			return Id == null ? 0 : Id.GetHashCode();
		}
	}
}
