// Stand-in for the game's skills: what the player profile keeps of them (type, level, progress).
public partial class Skills
{
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            Skill s = GetSkill((SkillType)pkg.ReadInt());
            s.m_level = pkg.ReadSingle();
            s.m_accumulator = pkg.ReadSingle();
        }
    }
}
