<?xml version="1.0" encoding="utf-8"?>
<!-- Charts page: <cache>\charts\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptCharts).
     Only Overall is filled; the writer leaves Weekly empty. A track's artist is plain text: a second link to
     the same artist page would get its offline class twice from CMetaBrowser.ApplyLinkStyle. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <xsl:template match="/charts">
    <html>
      <head>
        <title>Charts of <xsl:value-of select="@of"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1>Charts of <a href="$cache/user/{@of}.xml"><xsl:value-of select="@of"/><xsl:text> </xsl:text></a></h1>

        <h2>Top artists</h2>
        <xsl:if test="not(Overall/Artists/artist)"><p>None.</p></xsl:if>
        <xsl:if test="Overall/Artists/artist">
          <table>
            <xsl:for-each select="Overall/Artists/artist">
              <tr>
                <td><xsl:value-of select="rank"/>.</td>
                <td><a href="$cache/artist/{name}.xml"><xsl:value-of select="name"/><xsl:text> </xsl:text></a></td>
                <td class="small"><xsl:value-of select="playcount"/> plays</td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>

        <h2>Top tracks</h2>
        <xsl:if test="not(Overall/Tracks/track)"><p>None.</p></xsl:if>
        <xsl:if test="Overall/Tracks/track">
          <table>
            <xsl:for-each select="Overall/Tracks/track">
              <tr>
                <td><xsl:value-of select="rank"/>.</td>
                <td>
                  <a href="$cache/track/{artist}-a_ps_t-{title}.xml"><xsl:value-of select="title"/><xsl:text> </xsl:text></a>
                  <xsl:text> by </xsl:text>
                  <xsl:value-of select="artist"/>
                </td>
                <td class="small"><xsl:value-of select="playcount"/> plays</td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
