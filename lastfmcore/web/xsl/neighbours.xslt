<?xml version="1.0" encoding="utf-8"?>
<!-- Neighbours page: <cache>\neighbours\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptNeighbours).
     avatar is a file name in $cache/avatars. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <xsl:template match="/neighbours">
    <html>
      <head>
        <title>Neighbours of <xsl:value-of select="@neighbours-of"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1>Neighbours of <a href="$cache/user/{@neighbours-of}.xml"><xsl:value-of select="@neighbours-of"/></a></h1>
        <xsl:if test="not(neighbour)"><p>None.</p></xsl:if>
        <xsl:if test="neighbour">
        <table>
          <xsl:for-each select="neighbour">
            <tr>
              <td>
                <a href="$cache/user/{name}.xml"><img src="$cache/avatars/{avatar}" width="32" alt=""/><xsl:text> </xsl:text><xsl:value-of select="name"/></a>
              </td>
            </tr>
          </xsl:for-each>
        </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
